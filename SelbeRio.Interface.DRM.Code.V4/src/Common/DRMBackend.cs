using System;

namespace SelbeRio.Interface.DRM.Common
{
	/// <summary>
	/// A DRM backend as the game drives it: Initialize, then QuerySupport and QueryPurchaseStatus,
	/// whose results come back through SupportDispatched and PurchasedDispatched.
	/// </summary>
	public abstract class DRMBackend
	{
		public event Action<bool> SupportDispatched;
		public event Action<bool> PurchasedDispatched;

		public abstract bool ShouldBeUsed { get; }

		public bool Supported { get; protected set; }

		public bool Purchased { get; protected set; }

		public abstract void Initialize( object param = null );

		public abstract void QuerySupport();

		public virtual void QueryPurchaseStatus()
		{
		}

		public abstract void CleanUp();

		protected void DispatchSupport()
		{
			SupportDispatched?.Invoke( Supported );
		}

		protected void DispatchPurchased()
		{
			PurchasedDispatched?.Invoke( Purchased );
		}
	}
}
