// Stand-in for Windows' app service: both ends live in one process; SendMessage is the app's end.
using System;
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
	public class ValueSet : Dictionary<string, object>
	{
	}
}

namespace Windows.Foundation
{
	public interface IAsyncOperation<TResult>
	{
		Action Completed { get; set; }
	}
}

namespace Windows.ApplicationModel.AppService
{
	using Windows.Foundation;
	using Windows.Foundation.Collections;

	public enum AppServiceConnectionStatus
	{
		Success, AppServiceUnavailable
	}

	public enum AppServiceResponseStatus
	{
		Success
	}

	public class AppServiceRequestReceivedEventArgs
	{
		public AppServiceRequest Request { get; init; }
	}

	public class AppServiceRequest
	{
		public ValueSet Message { get; init; }
		public ValueSet Response { get; private set; }

		public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
		{
			Response = message;
			return new CompletedOperation();
		}

		// Complete at once, so a handler set on it runs at once.
		private class CompletedOperation : IAsyncOperation<AppServiceResponseStatus>
		{
			public Action Completed { get => null; set => value?.Invoke(); }
		}
	}

	public class AppServiceConnection
	{
		public event Action<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
		public event Action<AppServiceConnectionStatus> ServiceClosed;

		/// <summary>
		/// Runs the handlers synchronously and returns what they passed to SendResponseAsync, or
		/// null if none did. In Windows, SendMessageAsync is asynchronous and returns an
		/// AppServiceResponse with a status.
		/// </summary>
		public ValueSet SendMessage(ValueSet message)
		{
			AppServiceRequestReceivedEventArgs args = new() { Request = new() { Message = message } };
			RequestReceived?.Invoke(this, args);
			return args.Request.Response;
		}

		public void Close() => ServiceClosed?.Invoke(AppServiceConnectionStatus.AppServiceUnavailable);
	}
}
