namespace DorraTorApi.Models
{
    public class DorraTorReturn
    {
        /// <summary>
        /// Starts as empty rather than null, so a new instance always carries a string.
        /// </summary>
        public string LeaseExpiry { get; set; } = string.Empty;
        public long OcfReturnCode { get; set; }
        // OcfRaMasteronly generic ocf::GetPromotionScore
        //0 for NoFail: not qualifed as promotion, markdown enabled;
        // 6, for general failover / grace period in AG health checking/setting lease expiry failed;
        // 10, for setQuorumValue/setLease to NoQuorum successful;
        // 20 for current master
        //promotionos score high number, +10 means the node with the number can failover other wise possible to failover
        public long PromotionScore { get; set; }
        // HealthCheck native action which populates node sequence number
        public long SequenceNumber { get; set; }

        /// <summary>
        /// These values mirror the codes listed above PromotionScore; keep both in step when one
        /// changes.
        /// </summary>
        public const long PromotionScoreCurrentMaster = 20;
        public const long PromotionScoreCanBePromoted = 10;
        public const long PromotionScoreCanFailover = 6;
        public const long PromotionScoreShouldNotBePromoted = 0;
    }
}
