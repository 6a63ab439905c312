/*
 * Wraps calls to a REST service whose base address and application token are read from
 * appconfig.json in the working directory. The constructor reads that file once and builds a
 * single RestClient that the login, logout and query methods share. Login and the data query
 * return a dynamic object: its message is "Success" or "Failed", and its data holds either the raw
 * response text or an error message. Logout only writes the response to the console.
 */
using ChatApp.Helpers;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Dynamic;
using System.IO;
using System.Threading.Tasks;

namespace ChatApp.Helpers
{
    public class iFrameHelper
    {
        private readonly Uri _url;
        private readonly string appToken;
        private readonly RestClient _client;

        public iFrameHelper()
        {
            // Because the JSON is read as dynamic, a missing serviceUrl or appToken key throws
            // here at runtime rather than failing at compile time.
            dynamic loadedData = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText("appconfig.json"));
            // _client is assigned only inside this branch, so the request methods need the file to
            // parse to a non-null value.
            if (loadedData != null)
            {
                _url = new UriBuilder(loadedData.serviceUrl.ToString()).Uri;
                appToken = loadedData.appToken.ToString();
                _client = new RestClient(_url);
            }
        }

        public async Task<dynamic> LoginAsync(string userName, string password)
        {
            var request = new RestRequest("FSession/login", Method.Post);

            // The user name goes in the query string, while the password goes in the JSON body.
            request.AddQueryParameter("username", userName);
            request.AddHeader("accept", "text/plain");
            request.AddHeader("Content-Type", "application/json");
            // Provide the request body
            request.AddJsonBody(new
            {
                password = password
            });

            var response = await _client.ExecuteAsync(request);

            dynamic returnVal = new ExpandoObject();

            // A success status with an empty body is still reported as Failed, with data taken
            // from ErrorMessage.
            if (response.IsSuccessful)
            {
                if (!string.IsNullOrEmpty(response.Content))
                {
                    returnVal.message = "Success";
                    returnVal.data = response.Content;
                }
                else
                {
                    returnVal.message = "Failed";
                    returnVal.data = response.ErrorMessage;
                }
            }
            else
            {
                returnVal.message = "Failed";
                // When ErrorMessage is null, the exception's message is used instead.
                returnVal.data = response.ErrorMessage ?? response.ErrorException?.Message;
            }
            return returnVal;
        }

        public async Task LogoutAsync()
        {
            var request = new RestRequest("FSession/logout", Method.Get);
            request.AddHeader("accept", "text/plain");

            var response = await _client.ExecuteAsync(request);

            Console.WriteLine(response);
        }


        public async Task<dynamic> GetReplyData()
        {
            var request = new RestRequest("FObjectData/query", Method.Post);

            request.AddQueryParameter("fObjectID", "c8a9b63f-a46f-41eb-87b7-60d1bc5e74fa");
            request.AddHeader("accept", "text/plain");
            request.AddHeader("Content-Type", "application/json");
            // This call authenticates with the configured appToken as a bearer token and does not
            // use anything returned by LoginAsync.
            request.AddHeader("Authorization", "Bearer " + appToken);
            request.AddJsonBody(new { });

            var response = await _client.ExecuteAsync(request);

            dynamic returnVal = new ExpandoObject();

            if (response.IsSuccessful)
            {
                if (!string.IsNullOrEmpty(response.Content))
                {
                    returnVal.message = "Success";
                    returnVal.data = response.Content;
                }
                else
                {
                    returnVal.message = "Failed";
                    returnVal.data = response.ErrorMessage;
                }
            }
            else
            {
                returnVal.message = "Failed";
                returnVal.data = response.ErrorMessage;
            }
            return returnVal;
        }
    }
}
