namespace WelleTro.Models;

/// <summary>Where the line stands, as the header shows it.</summary>
public enum PhoneState
{
    Offline,
    Idle,
    Registering,
    Registered,
    RegistrationFailed,
    Ringing,
    InCall,
    OnHold,
}
