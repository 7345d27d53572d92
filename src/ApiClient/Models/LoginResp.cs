/*
 * Holds the token from Login, which is sent later as a Bearer header.
 */
using Newtonsoft.Json;

namespace Get.Front.Plugin.CoffeeMachine.ApiClient.Models
{
    public class LoginResp
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
