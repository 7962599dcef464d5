/*
 * Writes every tag/value pair of a parsed response to the POS terminal log as one Info entry, with
 * one "TAG = value" line per pair after a leading newline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal class LoggingProtocol
    {
        public static void LoggingCheck(Dictionary<TagResponse, string> vs)
        {
            StringBuilder sb = new StringBuilder(400);
            sb.Append(Environment.NewLine);
            foreach (var key in vs.Keys)
            {
                sb.Append(key).Append(" = ").Append(vs[key]).Append(Environment.NewLine);
            }
            Logs.PosTerminal.Info(sb.ToString());
        }
    }
}
