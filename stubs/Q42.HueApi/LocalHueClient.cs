// Replaces the Q42.HueApi client package for this project: the client side of a Hue bridge's
// REST API over HTTP, with only the members that AuraHue calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Q42.HueApi.Interfaces;
using Q42.HueApi.Models.Groups;
using Q42.HueApi.ColorConverters.HSB;

namespace Q42.HueApi
{
    public enum Alert { None, Once, Multiple }

    public enum Effect { None, ColorLoop }

    public class LightCommand
    {
        public bool? On { get; set; }
        public byte? Brightness { get; set; }
        public int? Hue { get; set; }
        public int? Saturation { get; set; }
        public TimeSpan? TransitionTime { get; set; }
        public Alert? Alert { get; set; }
        public Effect? Effect { get; set; }
        // CIE xy, filled by SetColor.
        internal double[] ColorCoordinates { get; set; }
    }

    public class Light
    {
        public State State { get; set; }
    }

    public class LocalHueClient : ILocalHueClient
    {
        private static readonly HttpClient s_http = new HttpClient();
        private readonly string m_ip;
        private string m_appKey;

        public LocalHueClient(string ip)
        {
            m_ip = ip;
        }

        public LocalHueClient(string ip, string appKey) : this(ip)
        {
            Initialize(appKey);
        }

        public void Initialize(string appKey)
        {
            m_appKey = appKey;
        }

        // Answers the new username, or throws while the bridge's link button is not pressed.
        public async Task<string> RegisterAsync(string applicationName, string deviceName)
        {
            var body = new JObject { ["devicetype"] = applicationName + "#" + deviceName };
            JToken answer = ThrowOnError(await SendAsync(HttpMethod.Post, "", body));
            return (string)answer[0]["success"]["username"];
        }

        /// <summary>
        /// Unlike Q42.HueApi, which throws when neither Initialize nor RegisterAsync has set a key,
        /// this stub sends the request with whatever key it holds; each light it returns carries
        /// only IsReachable, with no id, name or other state.
        /// </summary>
        public async Task<IEnumerable<Light>> GetLightsAsync()
        {
            JToken answer = ThrowOnError(await SendAsync(HttpMethod.Get, "/" + m_appKey + "/lights", null));
            return ((JObject)answer).Properties()
                .Select(light => new Light { State = new State { IsReachable = (bool?)light.Value["state"]["reachable"] } })
                .ToList();
        }

        // Without a light list the command goes to group 0, which holds every light.
        public async Task<HueResults> SendCommandAsync(LightCommand command, IEnumerable<string> lightList = null)
        {
            var body = new JObject();
            if (command.On != null) body["on"] = command.On;
            if (command.Brightness != null) body["bri"] = command.Brightness;
            if (command.Hue != null) body["hue"] = command.Hue;
            if (command.Saturation != null) body["sat"] = command.Saturation;
            if (command.ColorCoordinates != null) body["xy"] = new JArray(command.ColorCoordinates);
            if (command.Alert != null) body["alert"] = new[] { "none", "select", "lselect" }[(int)command.Alert];
            if (command.Effect != null) body["effect"] = new[] { "none", "colorloop" }[(int)command.Effect];
            if (command.TransitionTime != null) body["transitiontime"] = (int)(command.TransitionTime.Value.TotalMilliseconds / 100);

            var results = new HueResults();
            // An empty light list sends nothing and returns no results here, whereas Q42.HueApi
            // sends an empty list to group 0, as it does null.
            foreach (string path in lightList == null ? new[] { "/groups/0/action" } : lightList.Select(id => "/lights/" + id + "/state"))
            {
                JToken answer = await SendAsync(HttpMethod.Put, "/" + m_appKey + path, body);
                results.AddRange(answer.Select(entry => new DefaultHueResult { Error = (string)entry["error"]?["description"] }));
            }
            return results;
        }

        private async Task<JToken> SendAsync(HttpMethod method, string path, JObject body)
        {
            var request = new HttpRequestMessage(method, "http://" + m_ip + "/api" + path);
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }
            using (HttpResponseMessage response = await s_http.SendAsync(request))
            {
                return JToken.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        // An error in place of the answer: unauthorized user, link button not pressed.
        private JToken ThrowOnError(JToken answer)
        {
            JToken error = (answer as JArray)?[0]["error"];
            if (error != null)
            {
                throw new InvalidOperationException("Hue bridge " + m_ip + ": " + error["description"]);
            }
            return answer;
        }
    }
}

namespace Q42.HueApi.ColorConverters.HSB
{
    // The state that a light reports.
    public class State
    {
        public bool? IsReachable { get; set; }
    }
}

namespace Q42.HueApi.Models.Groups
{
    // The bridge's answer to a command: one entry a field, each a success or an error.
    public class HueResults : List<DefaultHueResult>
    {
    }

    public class DefaultHueResult
    {
        public string Error { get; set; }
    }
}

namespace Q42.HueApi.Interfaces
{
    public interface ILocalHueClient
    {
        void Initialize(string appKey);
        Task<string> RegisterAsync(string applicationName, string deviceName);
        Task<HueResults> SendCommandAsync(LightCommand command, IEnumerable<string> lightList = null);
        Task<IEnumerable<Light>> GetLightsAsync();
    }
}
