// Plays the lighting service's part: creates AuraHue, then calls its public methods as they are
// typed, one call a line, such as "HueConnect 127.0.0.1:8001" or "SetHueRGB 255 0 0".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using AuraHueInterface;

namespace AuraHueHost
{
    class Program
    {
        static void Main()
        {
            var hue = new AuraHue();
            string line;
            // Reads commands until standard input ends, when ReadLine gives null; blank lines are
            // skipped.
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                // Picks among AuraHue's own public methods, not those from object, one whose
                // required parameters fit the words given and whose list can take them all:
                // "SetHueRGB 255 0 0" is four words, three arguments. The first match wins.
                MethodInfo method = typeof(AuraHue).GetMethods().FirstOrDefault(m => m.Name == words[0]
                    && m.DeclaringType == typeof(AuraHue)
                    && m.GetParameters().Count(p => !p.IsOptional) < words.Length
                    && m.GetParameters().Length >= words.Length - 1);
                if (method == null)
                {
                    Console.WriteLine("error: no call " + words[0] + " that takes " + (words.Length - 1) + " arguments");
                    continue;
                }
                object[] arguments;
                try
                {
                    // Each parameter takes the word at its position after the name, converted with
                    // the invariant culture; a parameter with no word gets its default value.
                    arguments = method.GetParameters().Select(p => p.Position + 1 < words.Length
                        ? Convert.ChangeType(words[p.Position + 1], p.ParameterType, CultureInfo.InvariantCulture)
                        : p.DefaultValue).ToArray();
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    Console.WriteLine("error: " + method.Name + " takes " + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)));
                    continue;
                }
                object result = method.Invoke(hue, arguments);
                // A sequence of strings, such as a bridge list, prints one item a line; any other
                // result prints once, so a bool shows True or False, and void calls print nothing.
                if (result is IEnumerable<string> items)
                {
                    foreach (string item in items)
                    {
                        Console.WriteLine(item);
                    }
                }
                else if (method.ReturnType != typeof(void))
                {
                    Console.WriteLine(result);
                }
            }
        }
    }
}
