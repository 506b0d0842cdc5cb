/*
 * Records a permission name with flags for whether it was tested and whether it is valid, an error
 * message, and header fields.
 */
namespace DorviLia.Config.Library.Models.V2
{
    public class GraphPermission
    {
        public string Permission { get; set; }
        public bool PermissionTested { get; set; }
        public bool ValidPermission { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsHeader { get; set; }
        public string Header { get; set; }
    }
}
