/*
 * Carries the user name and password that are serialized as the Login request body.
 */
using Newtonsoft.Json;

namespace Get.Front.Plugin.CoffeeMachine.ApiClient.Models
{
    public class LoginReq
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
