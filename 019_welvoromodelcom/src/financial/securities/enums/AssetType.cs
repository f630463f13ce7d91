namespace welvoro.model.com.financial.securities.enums
{
    /// <summary>
    /// Says whether an asset is named by symbol or by security description.
    /// </summary>
    public enum AssetType {Symbol, SecDesc, FUTURE = Symbol, OPTIONCONTRACT = SecDesc};

    //	end of enum:AssetType
}

//end of namespace:welvoro.model.com.financial.securities.enums
