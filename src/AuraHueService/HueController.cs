/*
 * Manages one Hue bridge connection: finding bridges, pairing or reusing a stored API key,
 * switching lights and colours, and running timed effects. Known bridges persist in the registry
 * as two parallel string arrays of IPs and keys. ReadFromRegistry loads them into m_bridgeDb, and
 * they are written back after each successful connect. ScanAvailableBridge fills m_bridgeAvail
 * with the found IPs and their stored keys. ConnectAsync reads that table, so a scan must come
 * first, while ConnectDirect reads m_bridgeDb. Commands go out through a blocking send with no
 * light list, and tick_100ms steps the effect object chosen by ApplyEffect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Q42.HueApi;
using Q42.HueApi.NET;
using Q42.HueApi.ColorConverters;
using Q42.HueApi.ColorConverters.Original;
using System.Diagnostics;
using Q42.HueApi.Models.Groups;
using Q42.HueApi.Interfaces;
using Q42.HueApi.Models.Bridge;

namespace AuraHueService
{
	class HueController
    {
        /// <summary>
        /// AuraHue reports 0–4 with the same numbers. HASKEY and NEEDAUTH are intermediate states
        /// set while checking a selected IP.
        /// </summary>
        public enum HueStatus : int
        {
            DISCONNECTED = 0,
            SCANNING = 1,
            CONNECTING = 2,
            WAIT_AUTH = 3,
            CONNECTED = 4,
            HUE_STATUS_HASKEY = 5,
            HUE_STATUS_NEEDAUTH = 6,
            HUE_STATUS_UNKNOW = 7,
        };

        public enum DisconnectReason : int
        {
            NO_ERROR = 0,
            NO_BRIDGE = 1,
            AUTH_FAILED = 2,
            USER_REQUESTED = 3,
            HUE_REASON_WRONGIP = 7,
            UNKNOWN = 8,
        };

        public enum EffectType : int
        {
            NONE = 0,
            STATIC_COLOR = 1,
            BREATHING = 2,
            UNKNOWN_3 = 3,     // not implemented
            COLOR_CYCLE = 4
        };

        private ILocalHueClient m_hueClient;

        private HueStatus m_status;
        private DisconnectReason m_disconReason;
        /// <summary>
        /// Persisted IP-to-API-key table, loaded from the registry and saved back after each
        /// successful connect.
        /// </summary>
        private Dictionary<string, string> m_bridgeDb = new Dictionary<string, string>();
        /// <summary>
        /// IPs found by the last scan, each mapped to its stored key or to an empty string when
        /// none is stored. Cleared at the start of every scan.
        /// </summary>
        private Dictionary<string, string> m_bridgeAvail = new Dictionary<string, string>();

        /// <summary>
        /// Holds only the lights reported reachable at the last enumeration. Colour and HSB
        /// commands and effect changes are refused while it is empty.
        /// </summary>
        private List<Q42.HueApi.Light> m_lights = new List<Light>();

        private string m_selectIp = String.Empty;

        private Effect m_effect = null;
        private EffectType m_mode = EffectType.NONE;
        /// <summary>
        /// Set false whenever a new effect is created, so tick_100ms skips the first tick after a
        /// mode change.
        /// </summary>
        private bool m_dummyTicked = false;
        /// <summary>
        /// Pairing attempts in ConnectAsync. Each attempt that throws waits 1 s, so with every
        /// attempt failing the wait for the button lasts at least 20 s.
        /// </summary>
        private const int m_retryCount = 20;

        public EffectType Mode { get { return m_mode; } }
        public HueStatus Status { get { return m_status; } }
        public List<string> BridgesStore { get { return m_bridgeDb.Keys.ToList(); } }
        public List<string> AvalibleBridges { get { return m_bridgeAvail == null ? null : m_bridgeAvail.Keys.ToList(); } }
        public DisconnectReason DisconnReason { get { return m_disconReason; } }

        const string REG_ROOT = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\BRIVERIA\SyvoNixAuraService\ASUSHUE";

        public HueController()
        {
        }

        public void ReadFromRegistry()
        {
            // Registry.GetValue returns null only when the key itself is absent; a missing value
            // under an existing key gives the default 0. A null result creates the key with empty
            // lists.
            object reg_exist = Registry.GetValue(REG_ROOT, "Exist", 0);

            if (reg_exist == null)
            {
                // Record Hue's IP address
                Registry.SetValue(REG_ROOT, "Exist", 1, RegistryValueKind.DWord);
                Registry.SetValue(REG_ROOT, "IpList", new string[] { });
                Registry.SetValue(REG_ROOT, "KeyList", new string[] { });
            }
            // The arrays are parallel, so the key at index i belongs to the IP at index i. Add
            // throws on a repeated IP, and a KeyList shorter than IpList throws on the index.
            string[] ips = (string[])Registry.GetValue(REG_ROOT, "IpList", new string[] { });
            string[] keys = (string[])Registry.GetValue(REG_ROOT, "KeyList", new string[] { });
            for (int i = 0; i < ips.Length; i++)
            {
                m_bridgeDb.Add(ips[i], keys[i]);
            }
        }

        private string RemovePort(string ip)
        {
            int port_pos = ip.IndexOf(":");
            if (port_pos > 0)
            {
                return ip.Remove(port_pos);
            }
            else
            {
                return ip;
            }
        }

        /// <summary>
        /// Writes both arrays in one enumeration order, which keeps IP i paired with key i. The
        /// parameter is the key path, and callers pass REG_ROOT.
        /// </summary>
        public void SaveToRegistry(string REG_ROOT)
        {
            string[] ips = new string[m_bridgeDb.Count];
            string[] keys = new string[m_bridgeDb.Count];
            int index = 0;
            foreach (var bridge in m_bridgeDb)
            {
                ips[index] = bridge.Key;
                keys[index] = bridge.Value;
                index++;
            }

            Registry.SetValue(REG_ROOT, "IpList", ips);
            Registry.SetValue(REG_ROOT, "KeyList", keys);
        }

        private async Task<IEnumerable<LocatedBridge>> ScanHttpBridgeAsync()
        {
            IBridgeLocator locator = new HttpBridgeLocator();
            return await locator.LocateBridgesAsync(TimeSpan.FromSeconds(5));
        }

        private async Task<IEnumerable<LocatedBridge>> ScanSSDPBridgeAsync()
        {
            IBridgeLocator locator = new SSDPBridgeLocator();
            return await locator.LocateBridgesAsync(TimeSpan.FromSeconds(5));
        }

        private async Task<IEnumerable<LocatedBridge>> ScanCompleteBridgeAsync()
        {
            // Runs the library's combined discovery with the two time limits of 5 s and 30 s.
            return await HueBridgeDiscovery.CompleteDiscoveryAsync(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Attaches to each found IP its stored key, or an empty string when it has none. A
        /// repeated IP makes Add throw, and the catch keeps the entries added before it.
        /// </summary>
        private void GetAvalibleBridge(IEnumerable<LocatedBridge> bridges)
        {
            try
            {
                if (bridges == null || bridges.Any() == false)
                {
                    return;
                }
                foreach (var bridge in bridges)
                {
                    m_bridgeAvail.Add(bridge.IpAddress, m_bridgeDb.ContainsKey(bridge.IpAddress) ? m_bridgeDb[bridge.IpAddress] : "");
                }
            }
            catch (System.Exception ex)
            {

            }
        }

        // 掃描並返回橋接器数量，同時将橋接器的IP地址和授權碼記録到m_bridgeAvail里面
        public IEnumerable<LocatedBridge> ScanAvailableBridge()
        {
            System.Diagnostics.Trace.WriteLine("AuraHue: Start scanning Hue bridges...");
            m_bridgeAvail.Clear();
            Task<IEnumerable<LocatedBridge>> task = null;
            // The status stays SCANNING after the scan, whether it succeeded or failed, until a
            // connect or disconnect changes it.
            m_status = HueStatus.SCANNING;
            try
            {
                task = ScanCompleteBridgeAsync();
                // Forces the scan to finish so that a failure can be logged here.
                task.Result.Count();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("AuraHue: Scan abort. Due to " + ex.Message + ".");
                // Null here is counted by AuraHue as zero bridges.
                return null;
            }
            // Its catch blocks already surface a failure above, so task.Result here returns the
            // finished list without waiting.
            GetAvalibleBridge(task.Result);
            return task.Result;
        }

        // 获取IP地址所対応的API-key帮助信息，Key为空表示尚未授権
        private void GetApiKey(string selectIp)
        {
            // Sets the status from m_bridgeAvail: a stored key gives HASKEY and an empty one gives
            // NEEDAUTH. An IP missing from the last scan throws KeyNotFoundException, which ends
            // as DISCONNECTED with reason WRONGIP.
            try
            {
                if (m_bridgeAvail[selectIp] != string.Empty)
                {
                    m_status = HueStatus.HUE_STATUS_HASKEY;
                }
                else
                {
                    m_status = HueStatus.HUE_STATUS_NEEDAUTH;
                }
            }
            catch (System.Exception ex)
            {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.HUE_REASON_WRONGIP;
            }
        }

        // 判断用户选定的橋接器是否需要按"授權按鈕"才能正常工作
        public bool NeedPushButton(string selectIp)
        {
            try
            {
                GetApiKey(selectIp);
            }
            catch (System.Exception ex)
            {
            }
            // Any status other than HASKEY counts as needing the button, including an IP that was
            // not in the scan results.
            if (m_status == HueStatus.HUE_STATUS_HASKEY)
            {
                return false;
            }
            return true;
        }


        // Connect to Hue bridge directly, without waiting for button push confirmation
        public async Task<bool> ConnectDirect(string ip)
        {
            m_status = HueStatus.HUE_STATUS_HASKEY;

            // Check key
            GetApiKey(ip);
            // Reads the stored database, not the scan results. An IP that was never paired has no key.
            string apiKey;
            if (m_bridgeDb.TryGetValue(ip, out apiKey) == false || apiKey == string.Empty)
            {
                return false;
            }

            // Uses the stored key straight away, and no pairing request is made.
            m_hueClient = new LocalHueClient(ip, apiKey);

            System.Diagnostics.Trace.WriteLine("AuraHue: Try to turn on...");

            // 程序保护机制
            Stopwatch time_record = new Stopwatch();
            time_record.Start();
            bool hue_ret_flag = true;

            // TurnLightsOn returns false while the bridge refuses the key or can't be reached, so
            // this loop tries again without delay for up to 15 s.
            while (TurnLightsOn(true) == false)
            {
                System.Diagnostics.Trace.WriteLine("AuraHue: TurnLights on false");
                if (time_record.ElapsedMilliseconds > 15000) // 15000ms
                {
                    System.Diagnostics.Trace.WriteLine("AuraHue: TurnLights on timeout");
                    hue_ret_flag = false;
                    break;
                }
            }
            if (hue_ret_flag == false)
            {
                apiKey = string.Empty;
            }
            else
            {
                // Record key
                m_bridgeAvail[ip] = apiKey;
                m_bridgeDb[ip] = apiKey;
                m_status = HueStatus.CONNECTED;
                m_disconReason = DisconnectReason.NO_ERROR;
                System.Diagnostics.Trace.WriteLine("AuraHue: Connected to Hue!!");
            }
            // Only a successful connect re-reads the lights and saves the key table. Any other
            // outcome ends as DISCONNECTED with AUTH_FAILED, even when the bridge was only
            // unreachable.
            if (m_status == HueStatus.CONNECTED)
            {
                await EnumerateLight();
                SaveToRegistry(REG_ROOT);
            }
            else
            {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.AUTH_FAILED;
            }
            return m_status == HueStatus.CONNECTED;
        }


        // 選定橋接器，并尝试開燈
        public async Task<bool> ConnectAsync(string ip)
        {
            // 判断橋接器的工作狀態
            GetApiKey(ip);
            // An IP not found by the last scan stops here with reason WRONGIP.
            if (m_status == HueStatus.DISCONNECTED)
            {
                return false;
            }
            string apiKey = string.Empty;
            bool pushButtonFlag = NeedPushButton(ip);
            // The client is created without a key; Initialize supplies one below, either the
            // stored key or one from RegisterAsync.
            m_hueClient = new LocalHueClient(ip);
            if (pushButtonFlag == false)
            {
                // 不需要授權
                m_status = HueStatus.HUE_STATUS_HASKEY;
                apiKey = m_bridgeAvail[ip];
            }
            else
            {
                // 需要按授權按鍵
                m_status = HueStatus.HUE_STATUS_NEEDAUTH;
                // Each attempt asks the bridge for a new key. A thrown attempt is treated as no
                // key and waits 1 s before the next one, and a non-empty key ends the loop.
                for (int retry = 0; retry < m_retryCount; retry++)
                {
                    System.Diagnostics.Trace.WriteLine("AuraHue: Waiting user to push button on bridge...");
                    m_status = HueStatus.WAIT_AUTH;
                    try
                    {
                        apiKey = await m_hueClient.RegisterAsync("BriveriaAuraHue", "AuraHueDevice");
                    }
                    catch (System.Exception ex)
                    {
                        apiKey = string.Empty;
                        System.Threading.Thread.Sleep(1000);
                    }
                    // 确保授権成功
                    if (apiKey != string.Empty)
                    {
                        m_status = HueStatus.HUE_STATUS_HASKEY; // 表示IP Key可以
                        break;
                    }
                }
                if (apiKey == string.Empty)
                {
                    m_status = HueStatus.DISCONNECTED;
                    m_disconReason = DisconnectReason.AUTH_FAILED;
                    return false;
                }
            }
            // Both branches reach here holding a key: the stored one or the newly paired one.
            m_hueClient.Initialize(apiKey);

            System.Diagnostics.Trace.WriteLine("AuraHue: Try to turn on...");

            // A single try, unlike ConnectDirect's 15 s retry loop.
            if (TurnLightsOn(true) == false)
            {
                apiKey = string.Empty;
            }
            else
            {
                // 记录Key
                m_bridgeAvail[ip] = apiKey;
                m_bridgeDb[ip] = apiKey;
                m_status = HueStatus.CONNECTED;
                m_disconReason = DisconnectReason.NO_ERROR;
                System.Diagnostics.Trace.WriteLine("AuraHue: Connected to Hue!!");
            }
            if (m_status == HueStatus.CONNECTED)
            {
                await EnumerateLight();
                SaveToRegistry(REG_ROOT);
            }
            else
            {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.AUTH_FAILED;
            }
            return m_status == HueStatus.CONNECTED;
        }

        private async Task EnumerateLight()
        {
            // Cleared before the request, so an exception from the bridge leaves the list empty.
            // Afterwards it holds only the lights reported reachable.
            m_lights.Clear();
            var lights = await m_hueClient.GetLightsAsync();
            System.Diagnostics.Trace.WriteLine("AuraHue: Lights count = " + lights.Count());
            foreach (var light in lights)
            {
                System.Diagnostics.Trace.WriteLine("AuraHue: The light is reachable? " + light.State.IsReachable);
                if (light.State.IsReachable == true)
                {
                    m_lights.Add(light);
                }
            }
        }


        // 断开连接
        public bool Disconnect()
        {
            // Returns true whether or not a connection existed. The key tables and light list are
            // kept.
            if (m_hueClient != null)
            {
                m_hueClient = null;
                m_effect = null;
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.USER_REQUESTED;
                System.Diagnostics.Trace.WriteLine("AuraHue: Disconnected.");
            }
            return true;
        }


        // 判断操作是否成功的帮助函数
        private bool Success(HueResults results)
        {
            // True only when no result carries an error, so an empty result set counts as success.
            foreach (DefaultHueResult res in results)
            {
                if (res.Error != null)
                {
                    return false;
                }
            }
            return true;
        }


        // 打开/关闭灯光
        public bool TurnLightsOn(bool on = true)
        {
            System.Diagnostics.Trace.WriteLine("AuraHue: TurnLights" + (on ? "On" : "Off"));
            try
            {
                LightCommand command = new LightCommand();
                command.On = on;
                // Waits for the bridge's answer, so a refused key or an unreachable bridge gives false.
                bool ok = DoSendCommand(command);
                System.Diagnostics.Trace.WriteLine("AuraHue: TurnLights " + (ok ? "ok" : "false"));
                return ok;
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("AuraHue: TurnLights false");
                return false;
            }
        }


        public bool Alert(int times)
        {
            System.Diagnostics.Trace.WriteLine("AuraHue: Alert");
            var command = new LightCommand();
            // 0 or any other count not listed clears the alert, 1 flashes once and 2 selects the
            // multiple alert.
            switch (times)
            {
                case 0:
                    command.Alert = Q42.HueApi.Alert.None;
                    break;
                case 1:
                    command.Alert = Q42.HueApi.Alert.Once;
                    break;
                case 2:
                    command.Alert = Q42.HueApi.Alert.Multiple;
                    break;
                default:
                    command.Alert = Q42.HueApi.Alert.None;
                    break;
            }
            return DoSendCommand(command);
        }

        public bool Effect(int effect)
        {
            System.Diagnostics.Trace.WriteLine("AuraHue: Effect");
            var command = new LightCommand();
            // 1 starts the bridge's built-in colour loop; every other value stops it.
            switch (effect)
            {
                case 0:
                    command.Effect = Q42.HueApi.Effect.None;
                    break;
                case 1:
                    command.Effect = Q42.HueApi.Effect.ColorLoop;
                    break;
                default:
                    command.Effect = Q42.HueApi.Effect.None;
                    break;
            }
            return DoSendCommand(command);
        }

        // 关掉灯光
        public bool TurnLightsOff()
        {
            return TurnLightsOn(false);
        }

        // 将灯光設為指定顏色
        public bool ApplyColor(int r, int g, int b)
        {
            System.Diagnostics.Trace.WriteLine("AuraHue: HueController::ApplyColor()");
            // Needs a client and at least one reachable light from the last enumeration.
            if (m_hueClient != null && m_lights.Count() > 0)
            {
                LightCommand command = new LightCommand();
                command.SetColor(new RGBColor(r, g, b));
                return DoSendCommand(command);
            }
            return false;
        }

        public bool SetHSB(int hue, int saturation, byte brightness)
        {
            System.Diagnostics.Trace.WriteLine("AuraHue: HueController::SetHSB()");
            if (m_hueClient != null && m_lights.Count() > 0)
            {
                // The running effect also gets the new hue and saturation, so a breathing cycle
                // keeps the colour set here.
                if (m_effect != null)
                {
                    m_effect.UpdateCurrentHSB(hue, saturation, brightness);
                }
                LightCommand command = new LightCommand();
                command.Hue = hue;
                command.Saturation = saturation;
                command.Brightness = brightness;
                return DoSendCommand(command);
            }
            return false;
        }

        private bool DoSendCommand(LightCommand command) {
            try {
                // Blocks the caller until the bridge answers. A network or key failure surfaces as
                // an exception and becomes false.
                return Success(m_hueClient.SendCommandAsync(command).GetAwaiter().GetResult());
            } catch (System.Exception ex) {
                System.Diagnostics.Trace.WriteLine("AuraHue: SendCommandAsync abort. Due to " + ex.Message + ".");
                return false;
            }
        }
        // 仅调整亮度
        public bool SetBrightness(byte brightness)
        {
            System.Diagnostics.Trace.WriteLine("AuraHue: HueController::SetBrightness()");
            // Unlike the colour setters, this does not require any enumerated lights.
            if (m_hueClient != null)
            {
                LightCommand command = new LightCommand();
                command.Brightness = brightness;

                return DoSendCommand(command);
            }
            return false;
        }

        // 应用光效
        public bool ApplyEffect(EffectType effect_type)
        {
            if (m_hueClient != null)
            {
                // Re-reads the lights before every mode change, blocking on the async call. A bridge
                // that can't be read leaves no lights, and the mode is not applied.
                try
                {
                    EnumerateLight().GetAwaiter().GetResult();
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("AuraHue: EnumerateLight abort. Due to " + ex.Message + ".");
                }
            }
            System.Diagnostics.Trace.WriteLine("AuraHue: HueController::ApplyEffect(" + effect_type + ")");
            // A failed enumeration leaves m_lights empty, so the mode is rejected and m_mode and
            // m_effect keep their previous values.
            if (m_hueClient == null || m_lights.Count() == 0)
            {
                return false;
            }
            // Each handled mode first stops the bridge colour loop. NONE and UNKNOWN_3 match no
            // case and leave m_effect as it was, while m_mode is still updated.
            switch (effect_type)
            {
                case EffectType.STATIC_COLOR:
                    Effect(0);
                    m_effect = null;
                    break;
                case EffectType.BREATHING:
                    Effect(0);
                    // A fresh effect each time, so its counter restarts. It uses hue 0 and
                    // saturation 255 until the next SetHSB.
                    m_effect = new EffectBreathing(m_hueClient);
                    m_dummyTicked = false;
                    break;
                case EffectType.COLOR_CYCLE:
                    Effect(0);
                    m_effect = new EffectColorCycle(m_hueClient);
                    m_dummyTicked = false;
                    break;
            }
            m_mode = effect_type;
            return true;
        }

        public void SyncFrame(int frame)
        {
            System.Diagnostics.Trace.WriteLine("AuraHue: HueController::SyncFrame()");
            // Ignored while no effect is running, for example in static colour mode.
            if (m_hueClient == null || m_effect == null)
            {
                return;
            }
            m_effect.SetFrame(frame);
        }

        public void tick_100ms()
        {
            // The first tick after a new effect only sets the flag, which delays the effect's
            // first step by one 100 ms tick.
            if (m_dummyTicked == false)
            {
                m_dummyTicked = true;
                return;
            }
            if (m_effect != null)
            {
                m_effect.timerhook_100ms();
            }
        }

        public int GetLightCount()
        {
            // Counts reachable lights from the last enumeration, which is empty after a failed
            // one.
            return m_lights.Count();
        }
    }
}
