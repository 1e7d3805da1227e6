/*
 * Runs AuraHue end to end against in-process Bridge stubs on loopback ports, with discovery
 * steered through the HUE_BRIDGES variable that the locator stub reads. Each test starts its own
 * bridges through StartBridge, which records them so that Dispose can stop them and delete the
 * registry subtree, so keys stored by one test do not carry into the next. Connect gives the
 * common start: one scanned bridge, its link button pressed, and a successful connection.
 * AuraHue's commands reach the bridge asynchronously, so assertions on light state poll the
 * bridge's copy of its lights through Until, State, Xy and Colours instead of reading it once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using HueBridge;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AuraHueInterface.Tests
{
    // Each test drives AuraHue as the host does, against bridge stand-ins on free loopback ports.
    public class AuraHueTests : IDisposable
    {
        /// <summary>
        /// Every bridge a test starts, including one added directly as in the refused-key test, so
        /// Dispose stops them all.
        /// </summary>
        private readonly List<Bridge> m_bridges = new List<Bridge>();

        static AuraHueTests()
        {
            // Mono keeps HKLM under this folder; the machine's registry stays untouched.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "aurahue-tests"));
        }

        public void Dispose()
        {
            m_bridges.ForEach(bridge => bridge.Stop());
            // The false argument makes a missing subtree no error, as after a test that never
            // connected.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\BRIVERIA", false);
        }

        private string StartBridge(int lightCount = 3, int unreachable = 0)
        {
            // Port 0 lets the system pick a free port; the number is read and the listener stopped
            // so that the Bridge's HttpListener can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var bridge = new Bridge(address, lightCount, unreachable);
            bridge.Start();
            m_bridges.Add(bridge);
            return address;
        }

        private static void FindBridges(params string[] addresses)
        {
            // Each call replaces the whole list, so earlier addresses are dropped; the variable is
            // process-wide.
            Environment.SetEnvironmentVariable("HUE_BRIDGES", string.Join(",", addresses));
        }

        // A scanned bridge whose link button is pressed, and AuraHue connected to it.
        private AuraHue Connect(out Bridge bridge)
        {
            string address = StartBridge();
            bridge = m_bridges.Last();
            FindBridges(address);
            var hue = new AuraHue();
            // RefrshHueBridge answers the number of bridges found; the link button is pressed
            // after the scan, within the 30 seconds the stub allows for registration.
            Assert.Equal(1, hue.RefrshHueBridge());
            bridge.PressLinkButton();
            Assert.True(hue.HueConnect(address));
            return hue;
        }

        // The code sends its commands without waiting for them, so the state is awaited.
        private static bool Until(Func<bool> condition, int seconds = 3)
        {
            // A condition that already holds returns true at once; otherwise it is checked every
            // 20 ms until it holds or the deadline passes, and then false.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        private static JToken State(Bridge bridge, string field)
        {
            // Only light 1 is read: the stub merges a group-0 command into every light alike, so
            // one light stands for all.
            return bridge.Lights()["1"]["state"][field];
        }

        private static string Xy(Bridge bridge)
        {
            // Compact JSON, so it compares with strings such as "[0.6401,0.33]".
            return State(bridge, "xy").ToString(Newtonsoft.Json.Formatting.None);
        }

        // The distinct colours that the lights show over a while.
        private static HashSet<string> Colours(Bridge bridge, int milliseconds)
        {
            // Repeated samples collapse in the set, so Count is the number of different colours
            // seen.
            var colours = new HashSet<string>();
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < end)
            {
                colours.Add(Xy(bridge));
                Thread.Sleep(20);
            }
            return colours;
        }

        [Fact]
        public void ScanFindsEveryAnsweringBridgeAndNoneWhereNothingAnswers()
        {
            string first = StartBridge(), second = StartBridge();
            FindBridges(first, second);
            var hue = new AuraHue();
            Assert.Equal(2, hue.RefrshHueBridge());
            Assert.Equal(new[] { first, second }.OrderBy(a => a), hue.GetAvalibleBridges().OrderBy(a => a));

            // Scanning only the stopped bridge is expected to give zero and an empty list, so a
            // scan replaces the earlier result instead of adding to it.
            m_bridges[0].Stop();
            FindBridges(first);
            Assert.Equal(0, hue.RefrshHueBridge());
            Assert.Empty(hue.GetAvalibleBridges());
        }

        [Fact]
        public void ConnectAfterLinkButtonCountsReachableLightsAndTurnsThemOn()
        {
            // Three lights with the last unreachable, so the expected count of 2 counts reachable
            // lights only.
            string address = StartBridge(3, 1);
            FindBridges(address);
            var hue = new AuraHue();
            hue.RefrshHueBridge();
            Assert.True(hue.HueNeedPushButton(address));
            m_bridges[0].PressLinkButton();

            Assert.True(hue.HueConnect(address));
            // Status 4 with reason 0 is what these tests treat as connected; the failing test
            // below sees 3 while waiting and 0 afterwards.
            Assert.Equal(4, hue.GetHueStatus());
            Assert.Equal(0, hue.GetDisconnectReason());
            Assert.Equal(2, hue.GetLightCount());
            Assert.False(hue.HueNeedPushButton(address));
            Assert.True(Until(() => (bool)State(m_bridges[0], "on")));
        }

        [Fact]
        public async Task ConnectFailsWithoutLinkButtonOrScanOrWithARefusedKey()
        {
            string address = StartBridge();
            var hue = new AuraHue();
            // No scan has found this address yet, and the connection is expected to fail.
            Assert.False(hue.HueConnect(address));
            Assert.Equal(0, hue.GetHueStatus());

            FindBridges(address);
            hue.RefrshHueBridge();
            // Run on a pool thread because HueConnect does not return while it waits for the link
            // button; without a press it ends false with reason 2.
            Task<bool> connect = Task.Run(() => hue.HueConnect(address));
            Assert.True(Until(() => hue.GetHueStatus() == 3));
            Assert.False(await connect);
            Assert.Equal(0, hue.GetHueStatus());
            Assert.Equal(2, hue.GetDisconnectReason());

            // A reset bridge no longer knows the stored key.
            Bridge bridge;
            hue = Connect(out bridge);
            address = hue.GetAvalibleBridges().Single();
            bridge.Stop();
            // A fresh Bridge on the same address has no registered users, so the stored key gets
            // error 1 (unauthorized user) and the connection is expected to fail with reason 2.
            m_bridges.Add(new Bridge(address));
            m_bridges.Last().Start();
            Assert.False(hue.HueConnect(address));
            Assert.Equal(0, hue.GetHueStatus());
            Assert.Equal(2, hue.GetDisconnectReason());
        }

        [Fact]
        public void StartLoadsStoredKeysForDirectConnect()
        {
            Bridge bridge;
            string address = Connect(out bridge).GetAvalibleBridges().Single();

            // A new instance with no scan connects directly with the key kept from the earlier
            // connection and sees all three lights, while a bridge it never registered with
            // refuses it.
            var restarted = new AuraHue();
            Assert.True(restarted.HueConnectDirect(address));
            Assert.Equal(4, restarted.GetHueStatus());
            Assert.Equal(3, restarted.GetLightCount());
            Assert.False(restarted.HueConnectDirect(StartBridge()));
        }

        [Fact]
        public void DisconnectGivesUserReasonAndStopsCommands()
        {
            Bridge bridge;
            var hue = Connect(out bridge);
            // Mode 4 is the colour cycle; after a disconnect with reason 3, commands return false,
            // and after a 500 ms settle the colour must hold for a second, which shows the cycle
            // stopped too.
            Assert.True(hue.SetHueMode(4));
            Assert.True(hue.HueDisconnect());
            Assert.Equal(0, hue.GetHueStatus());
            Assert.Equal(3, hue.GetDisconnectReason());
            Assert.False(hue.SetHueRGB(255, 0, 0));
            Assert.False(hue.TurnLightsOn());
            Thread.Sleep(500);
            Assert.Single(Colours(bridge, 1000));
        }

        [Fact]
        public void LightsTurnOffAndOn()
        {
            Bridge bridge;
            var hue = Connect(out bridge);
            Assert.True(hue.TurnLightsOff());
            Assert.True(Until(() => !(bool)State(bridge, "on")));
            Assert.True(hue.TurnLightsOn());
            Assert.True(Until(() => (bool)State(bridge, "on")));
        }

        [Fact]
        public void RgbColourReachesTheBridgeAsXyAndFailsWhenItIsOff()
        {
            Bridge bridge;
            var hue = Connect(out bridge);
            Assert.True(hue.SetHueRGB(255, 0, 0));
            // Red traced through SetColor: linear 1, 0, 0 gives X 0.4124, Y 0.2126, Z 0.0193, sum
            // 0.6443, so x 0.64007 rounds to 0.6401 and y 0.32997 to 0.33.
            Assert.True(Until(() => Xy(bridge) == "[0.6401,0.33]"));
            // With the bridge stopped, SetHueRGB is expected to report false.
            bridge.Stop();
            Assert.False(hue.SetHueRGB(0, 0, 255));
        }

        [Fact]
        public void HsbColourAndBrightnessReachTheBridge()
        {
            Bridge bridge;
            var hue = Connect(out bridge);
            Assert.True(hue.SetHueHSB(30000, 200, 100));
            // Hue, saturation and brightness arrive unchanged, and a later SetBrightness must
            // leave the hue as it was.
            Assert.True(Until(() => (int)State(bridge, "hue") == 30000 && (int)State(bridge, "sat") == 200 && (int)State(bridge, "bri") == 100));
            Assert.True(hue.SetBrightness(50));
            Assert.True(Until(() => (int)State(bridge, "bri") == 50 && (int)State(bridge, "hue") == 30000));
        }

        [Fact]
        public void AlertAndColourLoopReachTheBridge()
        {
            Bridge bridge;
            var hue = Connect(out bridge);
            // Alert 1 and 2 are expected on the bridge as select and lselect, the names
            // LocalHueClient sends for Alert.Once and Alert.Multiple; Effect 1 is colorloop and 0
            // is none.
            Assert.True(hue.Alert(1));
            Assert.True(Until(() => (string)State(bridge, "alert") == "select"));
            Assert.True(hue.Alert(2));
            Assert.True(Until(() => (string)State(bridge, "alert") == "lselect"));
            Assert.True(hue.Effect(1));
            Assert.True(Until(() => (string)State(bridge, "effect") == "colorloop"));
            Assert.True(hue.Effect(0));
            Assert.True(Until(() => (string)State(bridge, "effect") == "none"));
        }

        [Fact]
        public void BreathingFadesUpAndDown()
        {
            Bridge bridge;
            var hue = Connect(out bridge);
            hue.SetBrightness(100);
            Assert.True(Until(() => (int)State(bridge, "bri") == 100));
            Assert.True(hue.SetHueMode(2));
            // Breathing is expected to reach 254 with a non-zero transitiontime, readable here
            // only because the stub stores every field it is sent, then to fall to 0; each wait
            // allows 5 s.
            Assert.True(Until(() => (int)State(bridge, "bri") == 254 && (int)State(bridge, "transitiontime") > 0, 5));
            Assert.True(Until(() => (int)State(bridge, "bri") == 0, 5));
            bridge.Stop();
            Assert.False(hue.SetHueMode(2));
        }

        [Fact]
        public void ColourCycleStepsWithoutBlackFollowsFramesAndStopsInStaticMode()
        {
            const string neutral = "[0.3127,0.329]";
            Bridge bridge;
            var hue = Connect(out bridge);
            Assert.True(hue.SetHueMode(4));
            // More than three different xy values within 2 s shows the cycle is stepping.
            Assert.True(Colours(bridge, 2000).Count > 3);

            // Frame 240 is counter 75: the next step is the hue of 376 - 360 degrees, red-orange.
            hue.SetHueFrame(240);
            HashSet<string> steps = Colours(bridge, 1000);
            // The neutral point is what SetColor gives black or any grey, so its absence shows
            // that no step was black.
            Assert.DoesNotContain(neutral, steps);
            Assert.Contains(steps, xy => JArray.Parse(xy)[0].Value<double>() > 0.55);

            // Mode 1 is static: after a 500 ms settle, a second of samples must hold one colour.
            Assert.True(hue.SetHueMode(1));
            Thread.Sleep(500);
            Assert.Single(Colours(bridge, 1000));
        }
    }
}
