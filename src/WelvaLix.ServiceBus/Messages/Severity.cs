using System;

namespace WelvaLix.ServiceBus.Messages
{
	public enum Severity
	{
		Information,
		Warning,
		Error
	}

	/// <summary>
	/// Category names the path that wrote a log entry, such as Output or Receive.
	/// </summary>
	public enum Category
	{
		InputFilter,
		OutputFilter,
		Output,
		Service,
		Infrastructure,
		Receive,
		Transport,
		SendOut,
		ReceiveIn,
		Snapshot
	}

	/// <summary>
	/// IName is what is found by its name
	/// </summary>
	public interface IName
	{
		string Name { get; }
	}
}
