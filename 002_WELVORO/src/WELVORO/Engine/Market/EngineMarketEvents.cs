namespace WELVORO.Engine.Market;
