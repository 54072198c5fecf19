/*
 * Sends one form-encoded POST and returns the response body as text, blocking the caller until the
 * request finishes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace HttpProtocol
{
    class ClassHttpProtocol
    {
        /// <summary>
        /// The body is a single URL-encoded pair strParams=strData, so register with abc+/= becomes
        /// register=abc%2B%2F%3D. Only a 200 reply returns its body. Other statuses and any
        /// exception return an empty string, which callers treat as no answer.
        /// </summary>
        public string HttpWebRequestPost(string strParams, string strUrl, string strData)
        {
            string strResponseContent = "";
            try
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                string strRequestUri = strUrl;


                dic.Add(strParams, strData);

                //Create the content of the post
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));

                    // Send the info and get the response back
                    HttpResponseMessage response2 = httpClient.PostAsync(strRequestUri, new FormUrlEncodedContent(dic)).Result;

                    if (response2.StatusCode == HttpStatusCode.OK)
                    {
                        strResponseContent = response2.Content.ReadAsStringAsync().Result;
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
            }

            return strResponseContent;
        }
    }
}
