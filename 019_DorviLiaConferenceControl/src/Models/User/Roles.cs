namespace DorviLia.ConferenceControl.Models.User
{
    /// <summary>
    /// Role names as they stand in the token's resource_access roles; NoAuth is given when OAuth is off.
    /// </summary>
    public enum Roles
    {
        ControlAdmin,
        ControlSuperUser,
        NoAuth
    }
}
