/*
 * Defines the session events a background module receives and how the module is started. The host
 * wraps the connection and two RSA key strings in a BgConnection and passes it as an untyped init
 * object. BaseEntry unpacks it and gives each event an empty virtual handler, which a subclass
 * overrides where needed.
 */
using System;

using Windows.ApplicationModel.AppService;

namespace MIRIVO.Bg.BackgroundBasic
{
	public interface IBackgroundAppService
	{
		void ModernStandbySuspend();
		void ModernStandbyResume();
		void Terminated();
		void UserLock();
		void UserUnlock();
		void UserLogon();
		void UserLogout();
	}

	// The init object: the connection, the module's private key and the app's public key.
	public class BgConnection(AppServiceConnection connection, string privateKey, string publicKey)
	{
		public string PrivateKey => privateKey;
		public string PublicKey => publicKey;

		/// <summary>
		/// Handlers are added to the connection's events, and nothing here removes them.
		/// </summary>
		public void AddRequestHandler(Action<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler) => connection.RequestReceived += handler;

		public void AddCloseConnectionHandler(Action<AppServiceConnectionStatus> handler) => connection.ServiceClosed += handler;
	}

	public abstract class BaseEntry
	{
		protected BgConnection _connection;
		protected string _privateKey;
		protected string _publicKey;
		protected AppServiceConnectionStatus _connectionStatus;

		protected BaseEntry(object initObj)
		{
			// Anything other than a BgConnection throws InvalidCastException here, and null throws
			// on the next line.
			_connection = (BgConnection)initObj;
			_privateKey = _connection.PrivateKey;
			_publicKey = _connection.PublicKey;
		}

		public virtual void ModernStandbySuspend()
		{
		}

		public virtual void ModernStandbyResume()
		{
		}

		public virtual void Terminated()
		{
		}

		public virtual void UserLock()
		{
		}

		public virtual void UserUnlock()
		{
		}

		public virtual void UserLogon()
		{
		}

		public virtual void UserLogout()
		{
		}
	}
}
