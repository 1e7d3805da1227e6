// Stands in for the Hue bridge device: its REST API on one address, with the lights kept in
// memory. It applies what it is sent and prints each request with the lights' state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HueBridge
{
    public class Bridge
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly JObject m_lights = new JObject();
        private readonly HashSet<string> m_users = new HashSet<string>();
        private DateTime m_linkPressed = DateTime.MinValue;

        // ADDRESS is host:port. The last UNREACHABLE of the lights are out of reach.
        public Bridge(string address, int lightCount = 3, int unreachable = 0)
        {
            m_listener.Prefixes.Add("http://" + address + "/");
            for (int i = 1; i <= lightCount; i++)
            {
                m_lights[i.ToString()] = new JObject
                {
                    ["name"] = "Light " + i,
                    ["state"] = new JObject
                    {
                        ["on"] = false, ["bri"] = 254, ["hue"] = 0, ["sat"] = 0, ["xy"] = new JArray(0.3127, 0.329),
                        ["alert"] = "none", ["effect"] = "none", ["reachable"] = i <= lightCount - unreachable
                    }
                };
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: mono HueBridge.exe ADDRESS [LIGHTS] [UNREACHABLE]");
                return;
            }
            var bridge = new Bridge(args[0], args.Length > 1 ? int.Parse(args[1]) : 3, args.Length > 2 ? int.Parse(args[2]) : 0);
            bridge.Start();
            Console.WriteLine("Hue bridge on " + args[0] + ". Enter presses the link button.");
            while (Console.ReadLine() != null)
            {
                bridge.PressLinkButton();
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            m_listener.Close();
        }

        // Registration is open for 30 s after this.
        public void PressLinkButton()
        {
            m_linkPressed = DateTime.UtcNow;
            Console.WriteLine("Link button pressed.");
        }

        // The state of each light, by id.
        public JObject Lights()
        {
            lock (m_lights)
            {
                return (JObject)m_lights.DeepClone();
            }
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                string path = context.Request.Url.AbsolutePath;
                string text = new StreamReader(context.Request.InputStream).ReadToEnd();
                JToken answer;
                lock (m_lights)
                {
                    try
                    {
                        answer = Answer(context.Request.HttpMethod, path, text == "" ? null : JObject.Parse(text));
                    }
                    catch (JsonException)
                    {
                        answer = Error(2, path, "body contains invalid json");
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JToken Answer(string method, string path, JObject body)
        {
            string[] parts = path.Trim('/').Split('/');
            if (parts[0] != "api")
            {
                return Error(3, path, "resource, " + path + ", not available");
            }
            if (method == "POST" && parts.Length == 1)
            {
                if (DateTime.UtcNow - m_linkPressed > TimeSpan.FromSeconds(30))
                {
                    Console.WriteLine("POST /api: link button not pressed");
                    return Error(101, "", "link button not pressed");
                }
                string username = Guid.NewGuid().ToString("N");
                m_users.Add(username);
                Console.WriteLine("POST /api " + body?["devicetype"] + ": registered " + username);
                return new JArray(new JObject { ["success"] = new JObject { ["username"] = username } });
            }
            if (method == "GET" && parts.Length == 2 && parts[1] == "config")
            {
                // A real bridge's unauthenticated config also carries fields such as its model,
                // software and API versions; this stub answers only a name and the same fixed
                // bridge id on every instance.
                return new JObject { ["name"] = "HueBridge", ["bridgeid"] = "001788FFFE000001" };
            }
            if (parts.Length < 2 || !m_users.Contains(parts[1]))
            {
                return Error(1, path, "unauthorized user");
            }
            string resource = string.Join("/", parts.Skip(2));
            if (method == "GET" && resource == "lights")
            {
                return m_lights.DeepClone();
            }
            if (method == "PUT" && resource == "groups/0/action" && body != null)
            {
                // Only group 0 is served here: a PUT to lights/ID/state, which a real bridge
                // accepts, gets error type 3. Every body field is merged into each light's state,
                // transitiontime included, which a real bridge applies but does not report in the
                // state.
                foreach (JProperty light in m_lights.Properties())
                {
                    ((JObject)light.Value["state"]).Merge(body, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                }
                Console.WriteLine("PUT " + body.ToString(Formatting.None) + " => " + string.Join(" ",
                    m_lights.Properties().Select(light => light.Name + ":" + light.Value["state"].ToString(Formatting.None))));
                return new JArray(body.Properties().Select(field =>
                    new JObject { ["success"] = new JObject { ["/groups/0/action/" + field.Name] = field.Value } }));
            }
            return Error(3, path, "resource, " + path + ", not available");
        }

        private static JArray Error(int type, string address, string description)
        {
            return new JArray(new JObject
            {
                ["error"] = new JObject { ["type"] = type, ["address"] = address, ["description"] = description }
            });
        }
    }
}
