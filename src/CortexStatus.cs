/*
 * Plain data holders for a status report: CortexStatus collects one StatusRow per component, plus
 * installed and web-online flags and a log tail.
 */
using System.Collections.Generic;

namespace CortexManager
{
    public sealed class StatusRow
    {
        public string Component;
        public string State;
        public string Details;
        public Health Health;
        /// <summary>
        /// A null details argument is stored as an empty string.
        /// </summary>
        public StatusRow(string component, string state, string details, Health health)
        { Component = component; State = state; Details = details ?? ""; Health = health; }
    }

    public sealed class CortexStatus
    {
        public readonly List<StatusRow> Rows = new List<StatusRow>();
        public bool Installed;
        public bool WebOnline;
        public string LogTail = "";
    }
}
