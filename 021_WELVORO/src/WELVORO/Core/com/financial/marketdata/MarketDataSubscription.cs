/*
 * Records one agent's subscription to market data, with flags for wanting the plain book and the
 * XBook. Equality and the hash code depend on the subscriber alone, so two subscriptions from one
 * agent with different flags compare equal, for example as set or dictionary keys.
 */
using welvoro.model.api.com.config;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.agent;


namespace welvoro.core.com.financial.marketdata
{
	[System.Serializable]
	public class MarketDataSubscription : welvoro.model.com.financial.marketdata.IMarketDataSubscription
	{
		public MarketDataSubscription(IAgent<IAgentConfig> subscriber)
		{
			Subscriber = subscriber;
		}

		public IAgent<IAgentConfig> Subscriber
		{
			get;
			set;
		}

		public bool GetXBook
		{
			get;
			set;
		}

		public bool GetBook
		{
			get;
			set;
		}


		public override int GetHashCode()
		{
			return 31 + ((Subscriber == null) ? 0 : Subscriber.GetHashCode());
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
			{
				return true;
			}
			if (obj == null)
			{
				return false;
			}
			// Requiring the exact runtime type means a subclass instance never equals this class.
			if (GetType() != obj.GetType())
			{
				return false;
			}
			MarketDataSubscription other = (MarketDataSubscription) obj;
			if (Subscriber == null)
			{
				if (other.Subscriber != null)
				{
					return false;
				}
			}
			else if (!Subscriber.Equals(other.Subscriber))
			{
				return false;
			}
			return true;
		}
	}
}
