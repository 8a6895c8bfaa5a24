using System;
using System.Collections.Generic;

namespace Printer
{
    public class ParameterParser
    {
        Dictionary<string, Action<string>> actions = new Dictionary<string, Action<string>>();
        public void Add(string command, Action<string> action)
        {
            // Keys are stored lower-cased, and Run looks them up lower-cased, so a switch matches
            // in any case.
            actions.Add(command.ToLower(), action);
        }
        public void Run(string[] args)
        {
            int i = 0;
            foreach (var item in args)
            {
                if (actions.ContainsKey(item.ToLower()))
                {
                    // The handler receives the next argument; a matching switch in last position
                    // has none and receives null.
                    actions[item.ToLower()](i + 1 < args.Length ? args[i + 1] : null);
                }
                i++;
            }
        }
    }
}
