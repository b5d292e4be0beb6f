/*
 * Serializable container holding every stored host run, written as one record under the host runs
 * key.
 */
using System;
using System.Collections.Generic;

namespace TalbeRen.Save
{
    [Serializable]
    public sealed class HostRunsData
    {
        public List<HostRunData> runs = new();
    }
}
