/*
 * Wraps two calls to the HTTP service at Config.Default.Url. Login posts credentials as JSON and
 * returns a token, and GetSales sends that token as a Bearer header to fetch one device's sales
 * between two times. Each call builds a fresh HttpWebRequest with a 30-second timeout, logs the
 * URL, reads the whole body as a string and deserializes it with Json.NET. A WebException is
 * logged and rethrown, while other exceptions pass up unlogged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Resto.Front.Api;
using Get.Front.Plugin.CoffeeMachine.ApiClient.Models;
using Get.Front.Plugin.CoffeeMachine.Properties;
using Newtonsoft.Json;

namespace Get.Front.Plugin.CoffeeMachine.ApiClient
{
    public class ApiClient
    {
        /// <summary>
        /// The two time values go into the query string exactly as given, as gte and lte bounds, so
        /// both ends of the window are included. A non-success status surfaces from GetResponse as
        /// a WebException.
        /// </summary>
        public List<GetSalesResp> GetSales(string deviceDateGte, string deviceDateLte, int deviceId, string token)
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(
                    new Uri($"{Config.Default.Url}/api/data/beverages/export1s_extended/?" +
                    $"device_date__gte={deviceDateGte}&device_date__lte={deviceDateLte}" +
                    $"&device__id={deviceId}"));

                httpWebRequest.Method = "GET";
                httpWebRequest.Timeout = 30000;
                httpWebRequest.Headers.Add("Authorization", "Bearer " + token);
                httpWebRequest.ContentType = "application/json";

                PluginContext.Log.Info($"Sent {httpWebRequest.Method} GetSales request to url: " +
                                       $"\n{httpWebRequest.RequestUri}");

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    var result = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                    PluginContext.Log.Info("Response: \n" + result);
                    // A body of JSON null yields a null list rather than an empty one.
                    return JsonConvert.DeserializeObject<List<GetSalesResp>>(result);
                }
            }
            catch (WebException err)
            {
                PluginContext.Log.Error($"{err}");
                throw err;
            }
        }

        public LoginResp Login(LoginReq loginReq)
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri($"{Config.Default.Url}/api/login"));

                httpWebRequest.Method = "POST";
                httpWebRequest.Timeout = 30000;
                httpWebRequest.ContentType = "application/json";

                PluginContext.Log.Info($"Sent {httpWebRequest.Method} Login request to url: " +
                                       $"\n{httpWebRequest.RequestUri}");

                var result = JsonConvert.SerializeObject(loginReq);

                // Only the user name is logged; the serialized body holding the password is not.
                PluginContext.Log.Info("Request for user: " + loginReq?.Username);
                var byteRequestData = Encoding.UTF8.GetBytes(result);

                // The body must be written and its stream closed before GetResponse sends the
                // request.
                using (var stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(byteRequestData, 0, byteRequestData.Length);
                }

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    var responseResult = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                    PluginContext.Log.Info("Login response received");
                    return JsonConvert.DeserializeObject<LoginResp>(responseResult);
                }
            }
            catch (WebException err)
            {
                PluginContext.Log.Error($"{err}");
                throw err;
            }
        }
    }
}
