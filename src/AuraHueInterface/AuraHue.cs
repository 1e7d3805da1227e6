/*
 * Wraps a HueController behind a flat API of ints, bools and strings. Scanning, connecting,
 * colours, brightness and effect modes are passed straight through, and the controller's enums are
 * mapped to small integer codes. The constructor loads the stored bridge keys from the registry
 * before any other call. A 100 ms auto-resetting timer is switched only by SetHueMode, and each
 * tick drives the controller's tick_100ms. Mode changes, disconnects and ticks all lock the same
 * controller object, so an effect is not replaced or cleared in the middle of a tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Q42.HueApi;
using Q42.HueApi.NET;
using Q42.HueApi.ColorConverters;
using Q42.HueApi.ColorConverters.HSB;
using Q42.HueApi.Models.Bridge;
using Microsoft.Win32;
using AuraHueService;

namespace AuraHueInterface
{
	public class AuraHue
	{
		private HueController m_hue;
		/// <summary>
		/// Created disabled and turned on or off only by SetHueMode. System.Timers.Timer raises
		/// Elapsed on a thread-pool thread, so its handler locks m_hue.
		/// </summary>
		private System.Timers.Timer m_timer_100ms;
		private int m_timer_ticks = 0;

		public AuraHue()
		{
			m_hue = new HueController();
			// Must run before any connect call, because it fills the controller's IP-to-key table
			// that ConnectDirect and the scan results read.
			m_hue.ReadFromRegistry();
			m_timer_100ms = new System.Timers.Timer(100);
			m_timer_100ms.Elapsed += new ElapsedEventHandler(m_timer_100ms_tick);
			m_timer_100ms.AutoReset = true;
			m_timer_100ms.Enabled = false;
		}

		~AuraHue()
		{
			m_timer_100ms.Enabled = false;
			m_timer_100ms = null;
		}

		public int GetHueStatus()
		{
			// Values 0–4 keep their numbers. HUE_STATUS_HASKEY and HUE_STATUS_NEEDAUTH, which the
			// controller sets while checking an IP, fall to the default and read as 5, the same as
			// unknown.
			switch (m_hue.Status) 
			{
				case HueController.HueStatus.DISCONNECTED:
					return 0;
				case HueController.HueStatus.SCANNING:
					return 1;
				case HueController.HueStatus.CONNECTING:
					return 2;
				case HueController.HueStatus.WAIT_AUTH:
					return 3;
				case HueController.HueStatus.CONNECTED:
					return 4;
				case HueController.HueStatus.HUE_STATUS_UNKNOW:
					return 5;
				default:
					return 5;
			}
		}

		/// <summary>
		/// Blocks for the whole discovery. Returns 0 when the scan threw, returned null or found
		/// nothing. The found addresses can then be read through GetAvalibleBridges.
		/// </summary>
		public int RefrshHueBridge()
		{
			try
			{
				IEnumerable<LocatedBridge> bridges = m_hue.ScanAvailableBridge();
				if (bridges == null || bridges.Any() == false)
				{
					return 0;
				}
				return bridges.Count();
			}
			catch (Exception ex)
			{

			}
			return 0;
		}

		public bool HueNeedPushButton(string ip) {
			return m_hue.NeedPushButton(ip);
		}

		public bool HueConnect(string ip)
		{
			try
			{
				// Blocks on the async connect; Result wraps any failure in an AggregateException,
				// and that also gives false here.
				return m_hue.ConnectAsync(ip).Result;
			}
			catch (System.Exception ex)
			{
                return false;
			}
		}

        public bool HueConnectDirect(string ip)
        {
            try
            {
                return m_hue.ConnectDirect(ip).Result;
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }

        public bool HueDisconnect()
		{
			lock (m_hue)
			{
				return m_hue.Disconnect();
			}
		}

		public int GetDisconnectReason()
		{
			// HUE_REASON_WRONGIP, set when an IP was not among the scanned bridges, has no case
			// here and maps to 0, the same code as NO_ERROR.
			switch (m_hue.DisconnReason) 
			{
				case HueController.DisconnectReason.NO_ERROR:
					return 0;
				case HueController.DisconnectReason.NO_BRIDGE:
					return 1;
				case HueController.DisconnectReason.AUTH_FAILED:
					return 2;
				case HueController.DisconnectReason.USER_REQUESTED:
					return 3;
				case HueController.DisconnectReason.UNKNOWN:
					return 4;
				default:
					return 0;
			}
		}

		public bool TurnLightsOn(bool on = true)
		{
			return m_hue.TurnLightsOn(on);
		}

		public bool TurnLightsOff()
		{
			return m_hue.TurnLightsOff();
		}

        public List<string> GetAvalibleBridges() {
            return m_hue.AvalibleBridges;
        }

		public void SetHueFrame(int frame)
		{
			m_hue.SyncFrame(frame);
		}

		public bool SetHueRGB(int r, int g, int b)
		{
			return m_hue.ApplyColor(r, g, b);
		}

		public bool SetHueHSB(int hue, int saturation, byte brightness)
		{
			return m_hue.SetHSB(hue, saturation, brightness);
		}

		public bool SetBrightness(byte brightness)
		{
			return m_hue.SetBrightness(brightness);
		}

		public bool SetHueMode(int mode)
		{
			bool ret = false;
			// The effect change and the timer switch run under one lock, so a tick cannot run
			// against a half-replaced effect. The check reads the controller's resulting Mode, not
			// the request, so when ApplyEffect fails the previous mode decides whether the timer
			// keeps running.
			lock(m_hue)
			{
				{
					ret = m_hue.ApplyEffect((HueController.EffectType)mode);
				}
				if (m_hue.Mode == HueController.EffectType.BREATHING || m_hue.Mode == HueController.EffectType.COLOR_CYCLE)
                {
                    m_timer_100ms.Enabled = true;
                }
                else
                {
                    m_timer_100ms.Enabled = false;
                }
			}
			return ret;
		}

		public bool Alert(int times)
		{
            return m_hue.Alert(times);
		}

		public bool Effect(int effect)
		{
			return m_hue.Effect(effect);
		}
        
		public int GetLightCount() {
            return m_hue.GetLightCount();
		}

		/// <summary>
		/// Runs every 100 ms while enabled. The lock stops it from overlapping SetHueMode or
		/// HueDisconnect, which replace or clear the effect it drives.
		/// </summary>
		private void m_timer_100ms_tick(object sender, ElapsedEventArgs e)
		{
			m_timer_ticks++;
			if(m_timer_ticks >= 10)
			{
				m_timer_ticks = 0;
			}

			lock (m_hue)
			{
				m_hue.tick_100ms();
			}
		}
	}
}
