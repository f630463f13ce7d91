/*
 * Holds one alert for the user: source, severity, headline, body and time, plus whether
 * acknowledgement is required. The ID and the acknowledgement listener are set after construction.
 */
using welvoro.model.com.io;
using welvoro.model.com.io.enums;

namespace welvoro.core.com.io {
	public class UserAlert : IUserAlert{
		private string _source;
		private AlertSeverityEnum _severity;
		private string _headline;
		private string _body;
		private long _time;
		private bool _requireUserAck;
		private IUserAlertAckListener? _ackListener;
		private long _timeoutSeconds;
		private object? _userData;
		private long _id;

		public UserAlert(string source, AlertSeverityEnum severity, string headline, string body,
			bool requireUserAck, long timestamp) {
			_source = source;
			_severity = severity;
			_headline = headline;
			_body = body;
			_time = timestamp;
			_requireUserAck = requireUserAck;
		}

		public string Source => _source;

		public AlertSeverityEnum Severity => _severity;

		public string Headline => _headline;

		public string Body => _body;

		public long Time => _time;

		public bool RequireUserAck => _requireUserAck;

		public IUserAlertAckListener? AckListener => _ackListener;

		public long TimeoutSeconds => _timeoutSeconds;

		public object? UserData => _userData;

		public long ID {
			get => _id;
			set => _id = value;
		}

		/// <summary>
		/// Sets the listener, timeout and user data together. Until this runs, AckListener and
		/// UserData are null and TimeoutSeconds is 0.
		/// </summary>
		public void RegisterAckListener(IUserAlertAckListener ackListener, long timeoutSeconds, object? userdata) {
			_ackListener = ackListener;
			_timeoutSeconds = timeoutSeconds;
			_userData = userdata;
		}
	}
}
