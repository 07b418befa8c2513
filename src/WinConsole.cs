using System.Threading;

namespace BisClientProxyWcfServer
{
  /// <summary>
  /// The work of the program: started and stopped by the Windows service or by the console.
  /// </summary>
  interface IWorker
  {
    void Init();
    void OnStart();
    void OnStop();
  }

  /// <summary>
  /// Console twin of WinService: Init, then OnStart on a worker thread.
  /// </summary>
  class WinConsole
  {
    private readonly IWorker _worker;
    private Thread _workerThread;

    public WinConsole(IWorker worker)
    {
      _worker = worker;
    }

    public void Run()
    {
      _worker.Init();
      // Init runs on the calling thread first. OnStart then runs on its own thread, and Join
      // blocks Run until OnStart returns.
      _workerThread = new Thread(_worker.OnStart);
      _workerThread.Start();
      _workerThread.Join();
    }
  }
}
