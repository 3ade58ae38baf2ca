// Stand-in for COM+ (System.EnterpriseServices): Mono's copy throws NotImplementedException from
// ContextUtil and ServiceDomain. Only the members the ServiceBus calls, handing on to System.Transactions:
// each ServiceDomain.Enter opens a TransactionScope, the vote is kept per scope, and Leave completes
// the scope when the vote is Commit.
using System;
using System.Collections.Generic;
using System.Transactions;

namespace System.EnterpriseServices
{
	public enum TransactionOption
	{
		Disabled,
		NotSupported,
		Supported,
		Required,
		RequiresNew
	}

	public enum TransactionVote
	{
		Commit,
		Abort
	}

	public class ServiceConfig
	{
		private TransactionOption _transaction = TransactionOption.Disabled;
		private string _transactionDescription;
		private int _transactionTimeout;
		private string _trackingAppName;
		private bool _trackingEnabled;

		public TransactionOption Transaction { get { return _transaction; } set { _transaction = value; } }
		public string TransactionDescription { get { return _transactionDescription; } set { _transactionDescription = value; } }
		public int TransactionTimeout { get { return _transactionTimeout; } set { _transactionTimeout = value; } }
		public string TrackingAppName { get { return _trackingAppName; } set { _trackingAppName = value; } }
		public bool TrackingEnabled { get { return _trackingEnabled; } set { _trackingEnabled = value; } }
	}

	internal class Domain
	{
		public TransactionScope Scope;
		public TransactionVote Vote = TransactionVote.Commit;
	}

	public sealed class ServiceDomain
	{
		[ThreadStatic]
		private static Stack<Domain> _domains;

		private ServiceDomain()
		{
		}

		internal static Domain Current
		{
			get { return _domains == null || _domains.Count == 0 ? null : _domains.Peek(); }
		}

		public static void Enter(ServiceConfig config)
		{
			TransactionScopeOption option;
			switch (config.Transaction)
			{
				case TransactionOption.Required:
					option = TransactionScopeOption.Required;
					break;
				case TransactionOption.RequiresNew:
					option = TransactionScopeOption.RequiresNew;
					break;
				case TransactionOption.Supported:
					option = System.Transactions.Transaction.Current != null ? TransactionScopeOption.Required : TransactionScopeOption.Suppress;
					break;
				default:
					option = TransactionScopeOption.Suppress;
					break;
			}
			Domain domain = new Domain();
			domain.Scope = config.TransactionTimeout > 0
				? new TransactionScope(option, TimeSpan.FromSeconds(config.TransactionTimeout))
				: new TransactionScope(option);
			if (_domains == null)
				_domains = new Stack<Domain>();
			_domains.Push(domain);
		}

		/// <summary>
		/// Returns nothing. The System.EnterpriseServices ServiceDomain.Leave returns a
		/// TransactionStatus that reports the outcome.
		/// </summary>
		public static void Leave()
		{
			if (Current == null)
				throw new InvalidOperationException("ServiceDomain.Leave: no ServiceDomain has been entered on this thread");
			Domain domain = _domains.Pop();
			if (domain.Vote == TransactionVote.Commit)
				domain.Scope.Complete();
			domain.Scope.Dispose();
		}
	}

	public sealed class ContextUtil
	{
		private ContextUtil()
		{
		}

		public static bool IsInTransaction
		{
			get { return ServiceDomain.Current != null && System.Transactions.Transaction.Current != null; }
		}

		public static TransactionVote MyTransactionVote
		{
			get { return CurrentDomain().Vote; }
			set { CurrentDomain().Vote = value; }
		}

		public static void SetComplete()
		{
			CurrentDomain().Vote = TransactionVote.Commit;
		}

		public static void SetAbort()
		{
			CurrentDomain().Vote = TransactionVote.Abort;
		}

		/// <summary>
		/// Without an entered domain this throws InvalidOperationException, whereas
		/// System.EnterpriseServices' ContextUtil throws COMException when no COM+ context exists.
		/// </summary>
		private static Domain CurrentDomain()
		{
			Domain domain = ServiceDomain.Current;
			if (domain == null)
				throw new InvalidOperationException("ContextUtil: there is no ServiceDomain on this thread");
			return domain;
		}
	}
}
