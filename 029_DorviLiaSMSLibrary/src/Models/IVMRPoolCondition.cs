/*
 * Contract for a yes/no test on a VMR pool, the settings and a meeting.
 */
using DorviLia.Core.Library;

namespace DorviLia.SMS.Library.Models;

public interface IVMRPoolCondition
{
    bool Satisfied(ApplicationSettings appSettings, VMRPool vmrPool, ScheduledMeeting meeting);
}
