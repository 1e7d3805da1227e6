/*
 * Defines light animations stepped by a 100 ms tick. Each effect holds the bridge client and
 * advances its own counter on every timerhook_100ms call. On some ticks it sends a light command
 * without waiting for the reply. SetFrame moves the counter to a position scaled from a frame
 * value, so an outside clock can keep the animation in step, and UpdateCurrentHSB passes in the
 * colour to use. Breathing fades brightness down and up over a 57-tick cycle, and the colour cycle
 * steps the hue over an 80-tick cycle. Both force a garbage collection about every 50 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Q42.HueApi;
using Q42.HueApi.Interfaces;
using Q42.HueApi.Models.Groups;
using Q42.HueApi.ColorConverters;
using Q42.HueApi.ColorConverters.Original;

namespace AuraHueService {
    /// <summary>
    /// Base for animations stepped by HueController's tick. Subclasses send their commands through
    /// the client passed in by the controller.
    /// </summary>
    abstract class Effect {
        protected ILocalHueClient m_client;

        // Periodic callback
        public abstract void timerhook_100ms();

        /// <summary>
        /// Moves the animation to a point given by a frame value, and each subclass scales that
        /// value to its own cycle length.
        /// </summary>
        public abstract void SetFrame(int frame);

        public abstract void UpdateCurrentHSB(int hue, int sat, byte bri);

        public Effect(ILocalHueClient client) {
            m_client = client;
        }
    }

    /// <summary>
    /// Brightness fades to 0 while the counter is 0–18 and up to 254 while it is 28–46, with idle
    /// gaps at 19–27 and 47–56. One command per fade window carries a transition time that ends at
    /// the window's end, so the bridge performs the fade itself.
    /// </summary>
    class EffectBreathing : Effect {
        private int m_gcCounter = 0;
        private int m_counter = 0;
        /// <summary>
        /// True means a command may go out when the counter is inside a fade window. It turns false
        /// once that command is sent and back to true only in an idle gap, so each window sends one
        /// command.
        /// </summary>
        private bool m_sleeping = true;
        private int m_hue;
        private int m_sat = 255;

        /// <summary>
        /// Starts awake at counter 1, so nothing is sent until the counter has passed an idle gap.
        /// The flag re-arms at 19, and the first command, an upward fade, goes out at 28.
        /// </summary>
        public EffectBreathing(ILocalHueClient client) : base(client) {
            m_counter = 1;
            m_sleeping = false;
        }

        /// <summary>
        /// Stores the hue and saturation for the next fade command; brightness is ignored because
        /// the effect sets its own.
        /// </summary>
        public override void UpdateCurrentHSB(int hue, int sat, byte bri) {
            m_hue = hue;
            m_sat = sat;
            Trace.WriteLine("Breathing.UpdateCurrentHSB hue: " + m_hue + " sat: " + m_sat);
        }

        public override void SetFrame(int frame) {
            Trace.WriteLine("Breathing.SetFrame(" + frame + ")");

            // Integer maths: frames 0 to 100 give counter 0 to 30. For example, frame 50 gives
            // 50*30/100 = 15, inside the downward window, and the next tick adds 1 before it is
            // used.
            m_counter = frame * 30 / 100;
        }

        // 0-56
        public override void timerhook_100ms() {
            m_gcCounter++;
            m_counter++;
            // Wraps the 57-tick cycle, 5.7 s at one tick per 100 ms.
            if (m_counter >= 57)
                m_counter = 0;
            if (m_gcCounter > 500) {
                m_gcCounter = 0;
                GC.Collect();
            }
            if (m_sleeping) {
                if (m_counter >= 0 && m_counter < 19) {
                    LightCommand command = new LightCommand();
                    command.Brightness = 0;
                    // The transition ends at the window's end even after a late resync. Entering
                    // at counter 10 gives (19-10)*100 = 900 ms, which finishes the fade by tick
                    // 19.
                    command.TransitionTime = TimeSpan.FromMilliseconds((19 - m_counter) * 100);
                    command.Hue = m_hue;
                    command.Saturation = m_sat;
                    Trace.WriteLine("Breathing: down...");
                    // Not awaited, so the tick returns at once and neither the bridge reply nor a
                    // failure is observed here.
                    m_client.SendCommandAsync(command);
#pragma warning disable CS4014 // 既遇上其之前対所呼叫之 invocation 並非以 'await' 運算子處理，是以係同步執行該 invocation。 Please await this call to 'Q42.HueApi.Interfaces.ILocalHueClient.SendCommandAsync(Q42.HueApi.LightCommand, System.Collections.Generic.IEnumerable<string>, double?)' to wait for the invocation to complete.
                    GC.Collect();
#pragma warning restore CS4014 // 既遇上其之前対所呼叫之 invocation 並非以 'await' 運算子處理，是以係同步執行該 invocation。 Please await this call to 'Q42.HueApi.Interfaces.ILocalHueClient.SendCommandAsync(Q42.HueApi.LightCommand, System.Collections.Generic.IEnumerable<string>, double?)' to wait for the invocation to complete.
                    m_sleeping = false;
                } else if (m_counter >= 28 && m_counter < 47) {
                    LightCommand command = new LightCommand();
                    command.Brightness = 254;
                    command.TransitionTime = TimeSpan.FromMilliseconds((47 - m_counter) * 100);
                    command.Hue = m_hue;
                    command.Saturation = m_sat;
                    Trace.WriteLine("Breathing: up...");
                    m_client.SendCommandAsync(command);
#pragma warning disable CS4014 // 既遇上其之前対所呼叫之 invocation 並非以 'await' 運算子處理，是以係同步執行該 invocation。 Please await this call to 'Q42.HueApi.Interfaces.ILocalHueClient.SendCommandAsync(Q42.HueApi.LightCommand, System.Collections.Generic.IEnumerable<string>, double?)' to wait for the invocation to complete.
                    GC.Collect();
#pragma warning restore CS4014 // 既遇上其之前対所呼叫之 invocation 並非以 'await' 運算子處理，是以係同步執行該 invocation。 Please await this call to 'Q42.HueApi.Interfaces.ILocalHueClient.SendCommandAsync(Q42.HueApi.LightCommand, System.Collections.Generic.IEnumerable<string>, double?)' to wait for the invocation to complete.
                    m_sleeping = false;
                }
            } else {
                // Re-arms only in the idle gaps, so a second command cannot be sent within the
                // same fade window.
                if ((m_counter >= 19 && m_counter < 28) || (m_counter >= 47 && m_counter < 57)) {
                    m_sleeping = true;
                }
            }
        }
    }

    class EffectColorCycle : Effect {
        private int m_counter = 0;
        private int m_gcCounter = 0;

        /// <summary>
        /// Hue in whole degrees, with saturation and value as fractions, as RgbFromHsv expects.
        /// </summary>
        private struct HSV {
            public int hue;
            public float sat;
            public float val;
        }

        private struct RGB {
            public float r;
            public float g;
            public float b;
        }

        // Convert given HSV color to a corresponding RGB color.
        //
        // input.hue  Hue in range 0-359
        // input.sat  Saturation in range 0.0-1.0
        // input.val  Value in range 0.0-1.0
        // Returns red, green and blue in range 0.0-1.0
        static RGB RgbFromHsv(HSV input) {
            RGB output = new RGB();
            // Integer division puts the hue in sector h (0–5) of 60° each, and f is the position
            // within that sector; hue 150 gives h = 2 and f = 0.5. A hue of 360 or more gives h =
            // 6, matches no case, and leaves all channels at 0.
            var h = input.hue / 60;
            var f = input.hue / 60f - h;
            var p = input.val * (1 - input.sat);
            var q = input.val * (1 - f * input.sat);
            var t = input.val * (1 - (1 - f) * input.sat);

            switch (h) {
                case 0:
                    output.r = input.val;
                    output.g = t;
                    output.b = p;
                    break;
                case 1:
                    output.r = q;
                    output.g = input.val;
                    output.b = p;
                    break;
                case 2:
                    output.r = p;
                    output.g = input.val;
                    output.b = t;
                    break;
                case 3:
                    output.r = p;
                    output.g = q;
                    output.b = input.val;
                    break;
                case 4:
                    output.r = t;
                    output.g = p;
                    output.b = input.val;
                    break;
                case 5:
                    output.r = input.val;
                    output.g = p;
                    output.b = q;
                    break;
                default:
                    break;
            }
            return (output);
        }

        public EffectColorCycle(ILocalHueClient client) : base(client) {
        }

        public override void UpdateCurrentHSB(int hue, int sat, byte bri) {
        }

        /// <summary>
        /// Scales by 31.25/100 and truncates. Frame 64 gives 20.0, so counter 20, and frame 100
        /// gives 31.25, so counter 31.
        /// </summary>
        public override void SetFrame(int frame) {
            const double maxF = 31.25;
            m_counter = (int)(frame * maxF / 100.0);
        }

        public override void timerhook_100ms() {
            m_gcCounter++;
            m_counter++;
            // Wraps the 80-tick cycle, 8 s at one tick per 100 ms.
            if (m_counter >= 80)
                m_counter = 0;
            if (m_gcCounter > 500) {
                m_gcCounter = 0;
                GC.Collect();
            }
            // Sends only on every fourth tick, which is 20 commands per cycle, one every 400 ms.
            if ((m_counter % 4) == 0) {
                // (counter+8)/0.3125*1.4 equals (counter+8)*4.48, so each send steps about 17.9°.
                // Counter 0 gives hue 35, and counter 76 gives 376 % 360 = 16, which is close to
                // one full turn per cycle.
                var hueColor = RgbFromHsv(new HSV() {
                    hue = (int)((m_counter + 8) / 0.3125 * 1.4) % 360,
                    sat = 1.0f,
                    val = 0.698039216f
                });
                var command = new LightCommand();

                command.SetColor(new RGBColor(hueColor.r, hueColor.g, hueColor.b));
#pragma warning disable CS4014 // 既遇上其之前対所呼叫之 invocation 並非以 'await' 運算子處理，是以係同步執行該 invocation。 Please await this call to 'Q42.HueApi.Interfaces.ILocalHueClient.SendCommandAsync(Q42.HueApi.LightCommand, System.Collections.Generic.IEnumerable<string>, double?)' to wait for the invocation to complete.
                m_client.SendCommandAsync(command);
#pragma warning restore CS4014 // 既遇上其之前対所呼叫之 invocation 並非以 'await' 運算子處理，是以係同步執行該 invocation。 Please await this call to 'Q42.HueApi.Interfaces.ILocalHueClient.SendCommandAsync(Q42.HueApi.LightCommand, System.Collections.Generic.IEnumerable<string>, double?)' to wait for the invocation to complete.
            }
        }
    }
}
