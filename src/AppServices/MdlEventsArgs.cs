/*
 * Event-argument classes that carry payloads for app events: a location fix, notification text, a
 * zone turn, connectivity, trip offers and arrivals, status changes and a not-logged-in message.
 * String properties default to empty, so handlers need no null checks.
 */
namespace LantaNia.AppServices;

/// <summary>
/// Unlike the others, it does not derive from EventArgs and holds no data.
/// </summary>
public class MdlEventsArgs {
    public MdlEventsArgs() {
    }
}

    


#region "LocationGot"
public class LocationGotEventArgs : EventArgs
{
    public Location MyLocation { get; set; } = new Location();
}
#endregion

#region "Notification sent"
public class NotiEventArgs : EventArgs {
    public string Message { get; set; } = "";
}
#endregion

#region "Turn Got"
public class ZoneTurnEventArgs : EventArgs {
    public short Turn { get; set; }
}
#endregion

#region "Check Conn Retrun"
public class CheckedConnStatusEventArgs : EventArgs {
    public bool OnLine { get; set; }
}
#endregion

#region "Accept Trip"
public class AcceptTripDataEventArgs : EventArgs {
    public long TripId { get; set; }
    public decimal TripCost { get; set; }
    public int PickDistance { get; set; }
    public decimal PickTime { get; set; }

    public string TripAddStart { get; set; } = "";

    public string TripAddEnd { get; set; } = "";
}
#endregion

#region "GotTrip"
public class GotTripDataEventArgs : EventArgs {

    public long TripId { get; set; }
    /// <summary>
    /// Defaults to the local time at which the argument object is created, unless the sender sets
    /// it.
    /// </summary>
    public DateTime TimeReached { get; set; } = DateTime.Now;
}

#endregion

#region "Status Changed"
public class StatusOnChangeEventArgs : EventArgs {
    public string Status { get; set; } = "";
}
#endregion

#region "Status Changed"
public class StatusChangedEventArgs : EventArgs {
    public string Status { get; set; } = "";
}
#endregion

#region "NotLogged"
public class NotLoggedEventArgs : EventArgs {
    public string Msg { get; set; } = "";
}
#endregion
