/*
 * Id and display Name pair for one option in a dropdown list.
 */
namespace DorviLia.ConferenceControl.Models
{
    public class DropdownItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
