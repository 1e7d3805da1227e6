// Replaces the Q42.HueApi client package for this project: bridge discovery. The bridges are
// the addresses (host:port) listed in the setting HUE_BRIDGES, comma-separated; each is asked
// for its config, and those that answer as a bridge are found.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Q42.HueApi.Interfaces;
using Q42.HueApi.Models.Bridge;

namespace Q42.HueApi
{
    public class HttpBridgeLocator : IBridgeLocator
    {
        private static readonly HttpClient s_http = new HttpClient();

        public async Task<IEnumerable<LocatedBridge>> LocateBridgesAsync(TimeSpan timeout)
        {
            string setting = Environment.GetEnvironmentVariable("HUE_BRIDGES") ?? "";
            var cancel = new CancellationTokenSource(timeout);
            IEnumerable<string> addresses = setting.Split(',').Select(a => a.Trim()).Where(a => a != "").Distinct();
            string[] found = await Task.WhenAll(addresses.Select(address => ProbeAsync(address, cancel.Token)));
            return found.Where(address => address != null).Select(address => new LocatedBridge { IpAddress = address }).ToList();
        }

        private static async Task<string> ProbeAsync(string address, CancellationToken cancel)
        {
            try
            {
                HttpResponseMessage response = await s_http.GetAsync("http://" + address + "/api/config", cancel);
                JToken config = JToken.Parse(await response.Content.ReadAsStringAsync());
                return config["bridgeid"] != null ? address : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class HueBridgeDiscovery
    {
        // Within the fast timeout; when no bridge answers, once more within the longest. The SSDP
        // locator probes the same addresses, so one locator finds them all.
        public static async Task<IList<LocatedBridge>> CompleteDiscoveryAsync(TimeSpan fastTimeout, TimeSpan maxTimeout)
        {
            IEnumerable<LocatedBridge> found = await new HttpBridgeLocator().LocateBridgesAsync(fastTimeout);
            return (found.Any() ? found : await new HttpBridgeLocator().LocateBridgesAsync(maxTimeout)).ToList();
        }
    }
}

namespace Q42.HueApi.NET
{
    // There is no multicast network here: it probes the same addresses.
    public class SSDPBridgeLocator : HttpBridgeLocator
    {
    }
}

namespace Q42.HueApi.Models.Bridge
{
    public class LocatedBridge
    {
        public string IpAddress { get; set; }
    }
}

namespace Q42.HueApi.Interfaces
{
    public interface IBridgeLocator
    {
        Task<IEnumerable<LocatedBridge>> LocateBridgesAsync(TimeSpan timeout);
    }
}
