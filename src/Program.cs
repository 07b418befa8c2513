using System;
using System.ServiceProcess;

using Bis.Core;

using BisClientProxyWcfServer.PushNotification;

namespace BisClientProxyWcfServer
{
  /// <summary>
  /// Runs as a Windows service unless the first argument is "-x" (case-insensitive), which runs it
  /// as a console.
  /// </summary>
  internal class Program
  {
    static bool _bRunAsService = true;

    public static bool RunAsService
    {
      get
      {
        return _bRunAsService;
      }
    }

    /// <summary>
    /// Die Laufart wird hier gesetzt.
    /// </summary>
    /// <param name="args">
    /// ACHTUNG: Als Windows-Dienst kann das Programm nicht mit Parametern aufgerufen werden,
    /// da Parameter für den Dienst gebraucht werden. Deshalb ist hier ein Zusatz-Parameter "-x"
    /// implementiert, mit welchem eine Ausführung als Konsole, also nicht als Dienst, ausgelöst wird.
    /// </param>
    static void InitRunningType(string[] args)
    {
      // Without this length check, starting with no arguments would throw on args[0].
      if (args.Length > 0)
      {
        if ("-x" == args[0].ToLower())
          _bRunAsService = false;
      }
      var managerMain = new ManagerMain();
      if (_bRunAsService)
      {
        BisClientProxyFactory.Factory.InitLogging("BisClientProxyWcfServerService");
        // ServiceBase.Run blocks until the service has stopped.
        ServiceBase.Run(new WinService(managerMain));
      }
      else
      {
        BisClientProxyFactory.Factory.InitLogging("BisClientProxyWcfServerConsole");
        var winConsole = new WinConsole(managerMain);
        // In console mode the manager runs until Return is pressed, then it is stopped explicitly.
        winConsole.Run();
        Console.WriteLine("Press Return to terminate...");
        Console.In.ReadLine();
        managerMain.OnStop();
      }
      // Both modes wait here for the manager to finish, so its shutdown messages are written
      // before Main closes logging.
      managerMain.WaitForShutdown();
    }

    static void Main(string[] args)
    {
      InitRunningType(args);
      BisClientProxyFactory.Factory.CloseLogging();
    }
  }

  /// <summary>
  /// Adapts an IWorker to the service control manager: Init runs inside OnStart, the worker's
  /// OnStart runs on its own thread, and OnStop stops the worker and then joins that thread.
  /// </summary>
  class WinService : ServiceBase
  {
    private readonly IWorker _worker;
    private System.Threading.Thread _workerThread;
    private System.ComponentModel.IContainer components;

    public WinService(IWorker worker)
    {
      BisLogger.Instance.WriteNormal("WinService, worker: {0}", worker.GetType());
      _worker = worker;
      InitializeComponent();
    }

    public static string ManagerServiceName
    {
      get { return "BIS ClientProxy WCF Server"; }
    }

    protected override void OnStart(string[] args)
    {
      BisLogger.Instance.WriteNormal("WinService::OnStart");
      _worker.Init();
      // OnStart has to return to the service control manager, so the worker's long-running OnStart
      // is moved to a separate thread.
      _workerThread = new System.Threading.Thread(ServiceWorkerMethod);
      _workerThread.Start();
    }

    private void ServiceWorkerMethod()
    {
      BisLogger.Instance.WriteNormal("WinService::ServiceWorkerMethod");
      _worker.OnStart();
    }

    protected override void OnStop()
    {
      BisLogger.Instance.WriteNormal("WinService::OnStop");
      _worker.OnStop();
      BisLogger.Instance.WriteNormal("WinService::OnStop after OnStop");
      // The stop waits until the worker's OnStart returns, so the worker's OnStop must make
      // OnStart finish.
      _workerThread.Join();
      BisLogger.Instance.WriteNormal("WinService::OnStop after Join");
    }

    /// <summary>
    /// Zur Bereinigung der von der Containerkomponente verwendeten Ressourcen.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Erforderliche Methode für die Designerunterstützung. Der Inhalt der
    /// Methode darf nicht mit dem Code-Editor geändert werden.
    /// </summary>
    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      ServiceName = "WinService";
    }
  }
}
