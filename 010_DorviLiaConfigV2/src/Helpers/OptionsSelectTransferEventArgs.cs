/*
 * Cancelable event data that carries a sequence of items, empty by default.
 */
using System.ComponentModel;

namespace DorviLia.ConfigV2.Helpers
{
    public class OptionsSelectTransferEventArgs<TItem> : CancelEventArgs
    {
        public IEnumerable<TItem> Items { get; set; } = [];
    }

}
