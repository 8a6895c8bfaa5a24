using System;
using System.Collections.Generic;

namespace Printer
{
    public class ParameterParser
    {
        Dictionary<string, Action<string>> actions = new Dictionary<string, Action<string>>();
        public void Add(string command, Action<string> action)
        {
            // Keys are stored lower-cased, but Run looks them up as given, so a switch only
            // matches when typed in lower case.
            actions.Add(command.ToLower(), action);
        }
        public void Run(string[] args)
        {
            int i = 0;
            foreach (var item in args)
            {
                if (actions.ContainsKey(item))
                {
                    // The handler receives the next argument; a matching switch in last position
                    // has none and indexing past the end throws.
                    actions[item](args[i + 1]);
                }
                i++;
            }
        }
    }
}
