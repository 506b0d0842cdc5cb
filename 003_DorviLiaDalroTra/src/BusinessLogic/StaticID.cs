/*
 * Reports whatever ID was passed to the constructor as the machine ID, unchanged.
 */
using DorviLia.DalroTra.Interfaces;

namespace DorviLia.DalroTra.BusinessLogic;

public sealed class StaticID:IMachineId
{
    string staticid = null;

    public StaticID(string id)
    {
        staticid = id;
    }

    public string FindSystemID()
    {
        return staticid;
    }
}
