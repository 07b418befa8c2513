using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BisClientProxyWcfServer.PushNotification
{
    /// <summary>
    /// Description: Manage the subscription - add ,get or remove from file location.
    ///              the subscription list is stored as protected json in the file
    /// </summary>
    public class NotificationSubscriptionManager

    {
        private static IDataProtector protector;
        /// <summary>
        /// The protector is scoped by these strings and their order. Changing any of them makes
        /// files protected earlier fail to unprotect.
        /// </summary>
        private static string[] protectionPurpose = new string[] { "BisClientProxyWcfServer", "SubscriptionManagement", "Subscriptions" };

        /// <summary>
        /// lock as static readonly object - version 1.0
        /// </summary>
        private static readonly object fileHandlingLock = new object();
        private static string filePath;

        /// <summary>
        /// At time of initiation create a protector. string here may be anything provided for security
        /// </summary>
        static NotificationSubscriptionManager()
        {
            // to add more layes of security an application name and purpose name is used
            protector = DataProtectionProvider.Create(NotificationDeclares.APP_NAME).CreateProtector(NotificationSubscriptionManager.protectionPurpose);
            // Plain concatenation, so the base directory must already end with a separator.
            filePath = AppDomain.CurrentDomain.BaseDirectory + NotificationDeclares.NOTIFICATION_SUBSCRIPTION_FILE_LOCATION;
        }

        /// <summary>
        ///  Gets the notification subscription list from the server subscription store
        /// </summary>
        public Dictionary<string, string> GetNotificationSubscriptionListFromFile() 
        {
            Dictionary<string, string> notificationSubscriptionList = new Dictionary<string, string>();

            // Monitor locks are reentrant, so Add, Remove and IsSubscriptionExists can call this
            // while already holding the same lock.
            lock (fileHandlingLock) 
            {
                if (File.Exists(filePath))
                {
                    using (FileStream fsSource = File.OpenRead(filePath))
                    {
                        using (StreamReader objSR = new StreamReader(fsSource, Encoding.UTF8))
                        {
                            string cipherData = objSR.ReadToEnd();
                            // Unprotect throws if the file was written under another key,
                            // application name or purpose, or was altered. That exception is not
                            // caught here.
                            notificationSubscriptionList = JsonConvert.DeserializeObject<Dictionary<string, string>>(protector.Unprotect(cipherData));
                        }
                    }
                }
            }

            // A missing file yields an empty dictionary, not null.
            return notificationSubscriptionList;
        }

        /// <summary>
        /// /// update with new or remove the subscription from file server by overwriting the old file.
        /// </summary>
        /// <param name="NotificationSubscriptionList"></param>
        private void UpdateNotificationSubscriptionToFile(Dictionary<string,string> NotificationSubscriptionList) 
        {
            // File.OpenWrite does not truncate. Deleting first keeps trailing bytes of a longer
            // old file from corrupting the new cipher text.
            lock (fileHandlingLock) 
            {
                if (File.Exists(filePath))
                {
                    // delete the old file contailing old subscriptions 
                    File.Delete(filePath);
                }
                // save the new subscription list to the subcription file 
                using (FileStream fsSource = File.OpenWrite(filePath))
                {
                    using (StreamWriter objSR = new StreamWriter(fsSource, Encoding.UTF8))
                    {
                        // serialize json object to text block
                        string textSubscriptionList = JsonConvert.SerializeObject(NotificationSubscriptionList);
                        // The whole JSON list is protected as one block, so every change rewrites
                        // the entire file.
                        string cipherSubscriptionList = protector.Protect(textSubscriptionList);
                        objSR.Write(cipherSubscriptionList);
                    }
                }
            }
        }

        /// <summary>
        ///  to be used by the Onboarding server to  Addd the notification subscription to the file location so that other application gets notified.
        /// </summary>

        public bool AddNotificationSubscription(string sessionid, string subscription)
        {
            bool isSuccess = false;
            // The read-modify-write is done under one lock so concurrent adds in this process
            // cannot overwrite each other. The lock is static and covers only this process.
            lock (fileHandlingLock)
            {
                Dictionary<string, string> notificationSubscriptionList = GetNotificationSubscriptionListFromFile();
                // Add the new subscription to list if its not exisitng in list - implied by default as addindex is unique.
                if (!notificationSubscriptionList.ContainsKey(sessionid))
                {
                    notificationSubscriptionList.Add(sessionid, subscription);
                    // create a new file and object and save the new subscription list to fileLocation in subcription file 
                    UpdateNotificationSubscriptionToFile(notificationSubscriptionList);
                    isSuccess = true;
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Remove notification involves set all to the session must be cleared 
        /// </summary>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public bool RemoveNotificationSubscription(string sessionid)
        {
            bool isResult = false;
            lock (fileHandlingLock)
            {
                Dictionary<string, string> notificationSubscriptionList = GetNotificationSubscriptionListFromFile();
                // Remove the subscription from list if its exisitng in list
                if (notificationSubscriptionList.ContainsKey(sessionid))
                {
                    notificationSubscriptionList.Remove(sessionid);
                    // create a new file and object and save the new subscription list to fileLocation in subcription file 
                    UpdateNotificationSubscriptionToFile(notificationSubscriptionList);
                    isResult = true;
                }
            }
            return isResult;
        }

        /// <summary>
        /// Delete all Subscription - proposed to remove on stop - clear all subscriptions
        /// </summary>
        public void DeleteAllSubscription() 
        {
            lock (fileHandlingLock)
            {
                // A deleted file reads back as an empty list, so this is equivalent to removing
                // every session.
                if (File.Exists(filePath))
                {
                    // delete the old file contailing old subscriptions 
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Check for any subscription available
        /// </summary>
        /// <returns></returns>
        public bool IsSubscriptionExists()
        {
            bool isResult = false;
            lock (fileHandlingLock)
            {
                if (File.Exists(filePath))
                {
                    isResult= GetNotificationSubscriptionListFromFile().Count > 0;
                }
            }
            return isResult ;
        }

         
        /// <summary>
        /// Get All Subscription - so that at the time of sending notification all subscription can be notified.
        /// </summary>
        /// <returns></returns>
        public string[] GetAllSubscription()
        {
            // Stays null when there are no subscriptions, so callers must handle null instead of
            // an empty array.
            string[] subscriptionList = null ;
            Dictionary<string, string> notificationSubscriptionList = GetNotificationSubscriptionListFromFile();
            if (notificationSubscriptionList.Count > 0)
            {
                // Values come out in dictionary enumeration order. Session ids are dropped.
                subscriptionList= notificationSubscriptionList.Values.ToArray() ;
            }
            return subscriptionList;
        }
    }

   
}
