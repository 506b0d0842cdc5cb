/*
 * Base class for Connect rows, carrying nullable creation and modification timestamps as DateTime;
 * they can be set directly or through the second constructor.
 */
using System;

namespace DorviLia.FC.Library.Models;

public class SynergyConnectBaseObject
{
   public DateTime? CreatedAt_utc { get; set; }

   public DateTime? ModifiedAt_utc { get; set; }


   public SynergyConnectBaseObject()
   {

   }

   public SynergyConnectBaseObject(DateTime? createdAt_utc, DateTime? modifiedAt_utc)
   {
      CreatedAt_utc = createdAt_utc;
      ModifiedAt_utc = modifiedAt_utc;
   }
}
