/*
 * A TeamsCertificateRow that also carries the id of the video system the certificate belongs to.
 */
using DorviLia.Config.Library.Models.Certificates;

namespace DorviLia.Config.Library.Models.VideoSystems
{
    public class VideoSystemDeviceCertificateRow : TeamsCertificateRow
    {
        public string VideoSystemId { get; set; }
    }
}
