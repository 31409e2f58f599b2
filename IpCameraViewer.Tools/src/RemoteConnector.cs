/*
 * Keeps one shared connector per application id, password and camera id set, and fetches a list of
 * named link records from a remote receivers endpoint. GetInstance reuses the cached instance
 * unless a credential differs or both id arrays are present and differ in order or content;
 * ClearCache forces a new one. RetrieveLinks POSTs the camera ids with RestSharp and keeps the
 * deserialized result. It caches only on HTTP 200, so a failed call returns null and is retried
 * next time.
 */
using RestSharp;
using IpCameraViewer.Tools.Static;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;

namespace IPCameraViewer.Tools
{



    public class RemoteConnector
    {
        private static RemoteConnector Instance;

        string applicationId;
        string password;
        long[] cameraIds;

        public class Output
        {
            public string key { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// Property names mirror the response's JSON keys, which is how RestSharp maps them during
        /// deserialization.
        /// </summary>
        public class Root
        {
            public string name { get; set; }
            public int cameraId { get; set; }
            public string input { get; set; }
            public List<Output> output { get; set; }
        }

        IList<Root> links = null;

            
        private RemoteConnector() { }

        public static RemoteConnector GetInstance(string applicationId, string password, long[] cameraIds)
        {
            // If either id array is null, a change of camera ids alone does not replace the
            // instance.
            if(Instance == null || 
                Instance.applicationId != applicationId || 
                Instance.password != password ||
                Instance.cameraIds != null && cameraIds != null && !Instance.cameraIds.SequenceEqual(cameraIds))
            {
                Instance = new RemoteConnector();
                Instance.applicationId = applicationId;
                Instance.password = password;
                Instance.cameraIds = cameraIds;
            }
            return Instance;
        }

        public static void ClearCache()
        {
            Instance = null;
        }


        public IList<Root> RetrieveLinks()
        {
            if (links == null)
            {
                var byteData = Encoding.ASCII.GetBytes(applicationId.ToLower());
                // Sum of the ASCII codes of the lowercased id, e.g. "ab" gives 97 + 98 = 195;
                // characters outside ASCII count as '?' (63).
                long dataSum = 0;
                for(var iter =0; iter < byteData.Length; iter++)
                {
                    dataSum += byteData[iter];
                }
                try
                {
                    // The program's .config may point the receivers service elsewhere (appSettings).
                    string receivers = ConfigurationManager.AppSettings["RemoteReceiversUrl"] ?? Const.REMOTE_API_COMMON_POINT_RECEIVERS;
                    // The lowercased application id is formatted into the receivers URL template.
                    var client = new RestClient(string.Format(receivers, applicationId.ToLower()));
                    var request = new RestRequest().AddQueryParameter("password", password);
                    request = request.AddQueryParameter("salt", IpCameraViewer.Tools.MediaUtils.CreateSalt(applicationId.ToLower(), dataSum, password));
                    request = request.AddJsonBody(cameraIds);

                    var response = client.Post<IList<Root>>(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        links = response.Data;
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Logger.Error(e);
                }
            }

            return links;
        }
    }

}
