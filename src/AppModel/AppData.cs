/*
 * Defines fixed string values for event tags, driver and trip statuses, trip sources and sound
 * file names, each group as a static class of constants. Because they are const strings rather
 * than enums, they compare, concatenate and travel as plain text. Several status values are
 * spelled identically in AppStatusEnum and TripStatusEnum.
 */
using LantaNia.AppData;

namespace LantaNia.AppModel
{
	/// <summary>
	/// Each value is its name inside square brackets, so GPS is "[GPS]", and any text compared
	/// against these must include the brackets.
	/// </summary>
	public static class AppEventEnum
	{
		public const string ACK = "[ACK]";
		public const string AWAKE = "[AWAKE]";
		public const string LOGIN = "[LOGIN]";
		public const string LOGOUT = "[LOGOUT]";
		public const string GPS = "[GPS]";

		public const string NOTI = "[NOTI]";

		public const string MSG = "[MSG]";
		public const string NEWTURN = "[NEWTURN]";
		public const string ACKTURN = "[ACKTURN]";
		public const string MSGACK = "[MSGACK]";

		public const string STATUS = "[STATUS]";
		public const string VIEWTRIP = "[VIEWTRIP]";
		public const string ACKTRIP = "[ACKTRIP]";
		public const string CANCELTRIP = "[CANCELTRIP]";
	}

	/// <summary>
	/// PENDING, REJECTED, ONPICKUP, ONFRONT, ONSTOP, ONROUTE, ONDONE, FINISH, CANCEL and CANCELLED
	/// have the same text in TripStatusEnum, so those ten compare equal across the two classes.
	/// </summary>
	public static class AppStatusEnum
	{
		public const string NONE = "NONE";
		public const string PENDING = "PENDING";
		public const string WAITING = "WAITING";
		public const string ONACCEPT = "ONACCEPT";
		public const string REJECTED = "REJECTED";
		
		public const string ONPICKUP = "ONPICKUP";
		public const string ONFRONT = "ONFRONT";
		public const string ONSTOP = "ONSTOP";
		public const string ONROUTE = "ONROUTE";
		public const string ONDONE = "ONDONE";
		public const string FINISH = "FINISH";
		public const string BUSY = "BUSY";
		public const string ONROAD = "ONROAD";
		public const string CANCEL = "CANCEL";
		public const string CANCELLED = "CANCELLED";
	}
	/// <summary>
	/// EDITING, BOOKED and DISPATCHED exist only here, while NONE, WAITING, ONACCEPT, BUSY and
	/// ONROAD exist only in AppStatusEnum.
	/// </summary>
	public static class TripStatusEnum
	{
		public const string EDITING = "EDITING";
		public const string BOOKED = "BOOKED";
		public const string PENDING = "PENDING";
		public const string DISPATCHED = "DISPATCHED";
		public const string REJECTED = "REJECTED";
		public const string ONFRONT = "ONFRONT";
		public const string ONPICKUP = "ONPICKUP";
		public const string ONROUTE = "ONROUTE";
		public const string ONSTOP = "ONSTOP";
		public const string ONDONE = "ONDONE";
		public const string FINISH = "FINISH";
		public const string CANCEL = "CANCEL";
		public const string CANCELLED = "CANCELLED";
	}

	public static class TripSourceEnum
	{
		public const string APP = "APP";
		public const string WEB = "WEB";
		public const string WS = "WS";
		public const string CC = "CC";
		public const string OUT = "OUT";
	}

	/// <summary>
	/// Values are exact file names with extensions, mixing .mp3 and .wav, so a file rename must
	/// change the matching constant.
	/// </summary>
	public static class ButtonsSoundsEnum
	{
		public const string AlarmSpeed = "alarm_speed.mp3";
		public const string BeepTaximeter = "beep_taximeter.mp3";
		public const string Click = "click_typewriter.wav";
		public const string NotiService = "dingdong_airplane.wav";
		public const string AcceptService = "click_accept.wav";
		public const string CancelService = "slotmachine_alert.wav";
		public const string NotiOnfront = "notienfrente.wav";
		public const string NotiOnroute = "notionroute.wav";
		public const string NotiOndone = "notiondone.wav";
		public const string NotiOnTurn = "notionturn.wav";
		public const string NotiWaiting = "notiwaiting.wav";
	}
}
