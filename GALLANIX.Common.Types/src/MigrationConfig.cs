/*
 * Holds eleven integer tuning values for a migration run and fills them from a named preset chosen
 * in the constructor. Most presets share the Default values and change only a few fields, so each
 * case below reads most easily as a difference from Default. Clone makes an independent copy whose
 * fields can then be changed. ReverseDirection swaps the source and destination connection limits
 * in place.
 */
namespace GALLANIX.Common.Types
{
   public class MigrationConfig
   {
       /// <summary>
       /// Batch sizes are 50 and 5 in most presets. Only BigScan, BigChunk, QuickScan,
       /// HighThroughput and Symmetric change them.
       /// </summary>
       public int BatchSizeLarge { get; set; }
       public int BatchSizeSmall { get; set; }
       public int SourceConnectionLimit { get; set; }
       public int DestinationConnectionLimit { get; set; }
       /// <summary>
       /// This is 2 in most presets; QuickScan sets 99 and Serial sets 1.
       /// </summary>
       public int ThrottledChannelSize { get; set; }
       public int ItemThreadPoolSize { get; set; }
       public int FolderThreadPoolSize { get; set; }
       /// <summary>
       /// Every listed preset sets this to 30000 ms.
       /// </summary>
       public int GlobalHeartbeatIntervalMS { get; set; }
       /// <summary>
       /// The Ping, Save and HealthCheck multiples are 10, 30 and 30 in every listed preset except
       /// Debug, which uses 1, 2 and 2.
       /// </summary>
       public int PingHeartbeatMultiple { get; set; }
       public int SaveHeartbeatMultiple { get; set; }
       public int HealthCheckHeartbeatMultiple { get; set; }

       /// <summary>
       /// The parameterless constructor gives the Default values: batches 50 and 5, source 8,
       /// destination 10, channel 2, item threads 16 and folder threads 8.
       /// </summary>
       public MigrationConfig() : this(NamedConfiguration.Default) { }
       public MigrationConfig(NamedConfiguration myNamedConfiguration)
       {
           // There is no default branch, so a NamedConfiguration value without a case leaves every
           // field at 0.
           switch (myNamedConfiguration)
           {
               // Same as Default except the three heartbeat multiples, which drop from 10, 30 and
               // 30 to 1, 2 and 2.
               case NamedConfiguration.Debug:
                   BatchSizeLarge = 50;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 8;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 16;
                   FolderThreadPoolSize = 8;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 1;
                   SaveHeartbeatMultiple = 2;
                   HealthCheckHeartbeatMultiple = 2;
                   break;

               // Differs from Default in BatchSizeLarge 500, SourceConnectionLimit 10 and
               // ItemThreadPoolSize 12.
               case NamedConfiguration.BigScan:
                   BatchSizeLarge = 500;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 10;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 12;
                   FolderThreadPoolSize = 8;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               case NamedConfiguration.Default:  // These parameters are carefully crafted in this constructor.  Don't mess with it.
                   BatchSizeLarge = 50;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 8;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 16;
                   FolderThreadPoolSize = 8;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               // Differs from Default only in its batch sizes, 250 and 20.
               case NamedConfiguration.BigChunk:   // These parameters are carefully crafted in this constructor.  Don't mess with it.
                   BatchSizeLarge = 250;
                   BatchSizeSmall = 20;
                   SourceConnectionLimit = 8;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 16;
                   FolderThreadPoolSize = 8;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               // Against Default: BatchSizeLarge 200, source 6, ThrottledChannelSize 99, item
               // threads 12 and folder threads 10.
               case NamedConfiguration.QuickScan:  // These parameters are carefully crafted in this constructor.  Don't mess with it.
                   BatchSizeLarge = 200;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 6;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 99;
                   ItemThreadPoolSize = 12;
                   FolderThreadPoolSize = 10;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               // Against Default: BatchSizeSmall 8, source 10 and folder threads 10.
               case NamedConfiguration.HighThroughput:
                   BatchSizeLarge = 50;
                   BatchSizeSmall = 8;
                   SourceConnectionLimit = 10;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 16;
                   FolderThreadPoolSize = 10;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               // The throughput tiers lower source connections, item threads and folder threads
               // together. Medium uses 6, 10 and 6, Low 4, 6 and 4, and ExtremelyLow 2, 4 and 2,
               // while destination stays at 10 throughout. HighThroughput, by comparison, uses 10,
               // 16 and 10.
               case NamedConfiguration.MediumThroughput:
                   BatchSizeLarge = 50;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 6;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 10;
                   FolderThreadPoolSize = 6;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               case NamedConfiguration.LowThroughput:
                   BatchSizeLarge = 50;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 4;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 6;
                   FolderThreadPoolSize = 4;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               case NamedConfiguration.ExtremelyLowThroughput:
                   BatchSizeLarge = 50;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 2;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 4;
                   FolderThreadPoolSize = 2;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               // One item thread, one folder thread and a channel size of 1, with source
               // connections at 2.
               case NamedConfiguration.Serial:
                   BatchSizeLarge = 50;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 2;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 1;
                   ItemThreadPoolSize = 1;
                   FolderThreadPoolSize = 1;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               // Besides Symmetric, the only preset with a destination limit below 10. It differs
               // from Default in destination 8 and item threads 6.
               case NamedConfiguration.LowConcurrency:
                   BatchSizeLarge = 50;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 8;
                   DestinationConnectionLimit = 8;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 6;
                   FolderThreadPoolSize = 8;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               // Against Default: source 10, item threads 15 and folder threads 10.
               case NamedConfiguration.HighConcurrency:
                   BatchSizeLarge = 50;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 10;
                   DestinationConnectionLimit = 10;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 15;
                   FolderThreadPoolSize = 10;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

               // Both connection limits are 2, so ReverseDirection leaves this preset unchanged.
               // It also sets BatchSizeLarge 100, item threads 12 and folder threads 5.
               case NamedConfiguration.Symmetric:
                   BatchSizeLarge = 100;
                   BatchSizeSmall = 5;
                   SourceConnectionLimit = 2;
                   DestinationConnectionLimit = 2;
                   ThrottledChannelSize = 2;
                   ItemThreadPoolSize = 12;
                   FolderThreadPoolSize = 5;
                   GlobalHeartbeatIntervalMS = 30000;
                   PingHeartbeatMultiple = 10;
                   SaveHeartbeatMultiple = 30;
                   HealthCheckHeartbeatMultiple = 30;
                   break;

           }
       }

       /// <summary>
       /// Starts from the Default values and then overwrites all eleven properties. The copy
       /// therefore matches this instance exactly, whichever preset built it, and changing one does
       /// not affect the other.
       /// </summary>
       public MigrationConfig Clone()
       {
           MigrationConfig myConfigClone = new MigrationConfig();
           myConfigClone.BatchSizeLarge = BatchSizeLarge;
           myConfigClone.BatchSizeSmall = BatchSizeSmall;
           myConfigClone.DestinationConnectionLimit = DestinationConnectionLimit;
           myConfigClone.FolderThreadPoolSize = FolderThreadPoolSize;
           myConfigClone.GlobalHeartbeatIntervalMS = GlobalHeartbeatIntervalMS;
           myConfigClone.HealthCheckHeartbeatMultiple = HealthCheckHeartbeatMultiple;
           myConfigClone.ItemThreadPoolSize = ItemThreadPoolSize;
           myConfigClone.PingHeartbeatMultiple = PingHeartbeatMultiple;
           myConfigClone.SaveHeartbeatMultiple = SaveHeartbeatMultiple;
           myConfigClone.SourceConnectionLimit = SourceConnectionLimit;
           myConfigClone.ThrottledChannelSize = ThrottledChannelSize;
           return myConfigClone;
       }

       /// <summary>
       /// Swaps in place: on Default values, source 8 and destination 10 become 10 and 8, and a
       /// second call restores them. Clone first to keep the original preset unchanged.
       /// </summary>
       public void ReverseDirection()
       {
           int swap = DestinationConnectionLimit;
           DestinationConnectionLimit = SourceConnectionLimit;
           SourceConnectionLimit = swap;
       }

   }
}
