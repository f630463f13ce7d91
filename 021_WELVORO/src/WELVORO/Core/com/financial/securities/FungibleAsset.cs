/*
 * Identifies a tradable asset by an asset string plus an optional matching-market number, with an
 * optional asset type. Equality and ordering use both the string and the market number, while the
 * hash uses only the string, so assets that are equal always hash alike.
 */
using System;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.securities.enums;

namespace welvoro.core.com.financial.securities {
	[Serializable]
	public class FungibleAsset : IFungibleAsset, IComparable<IFungibleAsset> {
		private string _asset;
		private AssetType? _assetType;
		/// <summary>
		/// A value of -1 means no matching market, and any negative value leaves the "@" suffix off
		/// ToString.
		/// </summary>
		private int _matchingMarketID = -1;
		public FungibleAsset() { }

		public FungibleAsset(string fungibleAsset) {
			_asset = fungibleAsset;
			_assetType = null;
		}

		public FungibleAsset(string fungibleAsset, AssetType assetKeyType) {
			_asset = fungibleAsset;
			_assetType = assetKeyType;
		}

		public string Asset => _asset;

		public AssetType? AssetType => _assetType;

		public int MatchingMarketID {
			get => _matchingMarketID;
			set => _matchingMarketID = value;
		}

		public void SetAsset(string fungibleAsset, AssetType assetType) {
			_asset = fungibleAsset;
			_assetType = assetType;
		}

		public override bool Equals(object obj) {
			if (obj.GetType() == typeof(FungibleAsset)) {
				FungibleAsset fungibleAsset = (FungibleAsset)obj;
				if (fungibleAsset._matchingMarketID != _matchingMarketID) {
					return false;
				}

				return _asset.Equals(fungibleAsset.Asset);
			}

			return false;
		}

		public override int GetHashCode() {
			return _asset.GetHashCode();
		}

		public string ToString() {
			// For example, asset "ES" with market 3 gives "ES@3", and with -1 gives just "ES".
			return _matchingMarketID >= 0 ? _asset + "@" + _matchingMarketID : _asset;
		}

		/// <summary>
		/// Sorts by MatchingMarketID ascending first, so every asset on market 2 comes before any
		/// on market 5, and only on a tie compares the asset strings.
		/// </summary>
		public int CompareTo(IFungibleAsset? o) {
			if ( o.MatchingMarketID > _matchingMarketID) {
				return -1;
			}
			if (o.MatchingMarketID < _matchingMarketID) {
				return 1;
			}
			return _asset.CompareTo(o.Asset);
		}
	}
}
