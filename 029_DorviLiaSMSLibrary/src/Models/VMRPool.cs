/*
 * Base type for meeting room pools: identity, priority, default flag, MCU settings and the
 * conditions used to pick a pool. Subclasses decide whether a URI or numeric id belongs to the
 * pool.
 */
using System.Collections.Generic;

namespace DorviLia.SMS.Library.Models
{
    public abstract class VMRPool
    {        
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Priority { get; set; }
        public bool IsDefault { get; set; }
        public string MCUId { get; set; }
        public string DefaultMCULocation { get; set; }
        public List<IVMRPoolCondition> Conditions { get; set; } = new List<IVMRPoolCondition>();

        protected VMRPool() 
        {
        }

        public abstract bool PoolContainsNumericId(long numericUri);

        public abstract bool PoolContainsUri(string uri);

    }
}
