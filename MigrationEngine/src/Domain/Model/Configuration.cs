using System;
using System.Collections.Generic;

namespace Domain.Model
{
    /// <summary>
    /// What one migration run does, built by the engine from the web-service settings of the store
    /// to migrate. Scopes names the parts to migrate ("Mail", "Calendar", "Switch Profile", ...);
    /// a null threshold or cutoff means no limit.
    /// </summary>
    public class Configuration
    {
        public string DestinationProfile { get; set; }
        public long MaxStoreSize { get; set; }
        public List<string> Scopes { get; set; }
        public DateTime? HistoricAppointmentDateThreshold { get; set; }
        public DateTime? HistoricMailDateThreshold { get; set; }
        public int? MigratedMailSizeCutoff_KB { get; set; }
        public string SourceStoreId { get; set; }
    }
}
