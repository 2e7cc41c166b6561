using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace DorraTorApi.Models
{
    public class DorraTorItem
    {

        /// <summary>
        /// Registry key: lookups are case-sensitive, so "ag1" and "AG1" are separate entries.
        /// </summary>
        [Key]
        public string AgName { get; set; }
        public string ApplicationName { get; set; } = string.Empty;

        [DefaultValue(3)]
        public uint HealthThreshold { get; set; } = 3;

        public string Action { get; set; } = string.Empty;
        [DefaultValue("-1")]
        public string SequenceNumbers { get; set; } = string.Empty;
/// <summary>
/// here to be int, exact, 1,2,... means all 2, 3... the number of secondaries needed synchronized to commit with primary
///if 0, means all existing secondaries. -1 or any other negative number is conditional to be discussed
/// </summary>
        [DefaultValue(-1)]
        public int RequiredSynchronizedSecondariesToCommit { get; set; } = -1;
        /// <summary>
        /// DefaultValue sets nothing; a new item starts from the initializer, 30 here.
        /// </summary>
        [DefaultValue(3)]
        public int ActionTimeout { get; set; } = 30;

        public string CurrentMaster { get; set; } = string.Empty;

        /// <summary>
        /// Starts at -1; the attribute value is not applied.
        /// </summary>
        [DefaultValue(300)]// 300 second
        public long PrimaryWriteLeaseDuration { get; set; } = -1;
        [DefaultValue(600)]// 600 (2 * primaryWriteLeaseDuraction)
        public string LeaseExpiry { get; set; } = string.Empty;

        public DorraTorItem() { }

        public string Description { get; set; } = string.Empty;
    }
}
