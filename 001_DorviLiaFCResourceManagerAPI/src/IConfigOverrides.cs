namespace DorviLia.FC.ResourceManagerAPI
{
    /// <summary>
    /// Overrides that can be set into singleton Config.
    /// </summary>
    public interface IConfigOverrides
    {
        /// <summary>
        /// Server zone sequence sent back in addregistration. Currently set on RabbitMQ level, in Ansible scripts. Will use ENV variable if set.
        /// </summary>
        public string ServerZoneSequence { get; }    
    }
}
