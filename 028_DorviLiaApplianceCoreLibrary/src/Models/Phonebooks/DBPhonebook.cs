/*
 * Row shapes for phonebook tables. Categories nest through parentid, entries belong to a category
 * by phonebookcategoryid, and routes give an entry, by phonebookentryid, a dial string, bandwidth
 * and protocol.
 */
namespace DorviLia.Appliance.Core.Library.Models.Phonebooks
{
    public class DBPhonebookCategory
    {
        public int phonebookcategoryid { get; set; }
        public string phonebookcategory { get; set; }
        public int parentid { get; set; }
    }

    public class DBPhonebookEntry
    {
        public int phonebookentryid { get; set; }
        public int phonebookcategoryid { get; set; }
        public string phonebookentry { get; set; }
    }

    public class DBPhonebookEntryRoute
    {
        public int phonebookentryid { get; set; }
        public string dialstring { get; set; }
        public int bandwidth { get; set; }
        public string protocol { get; set; }
    }
}
