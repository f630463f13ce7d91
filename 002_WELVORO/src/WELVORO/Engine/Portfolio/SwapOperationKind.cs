namespace WELVORO.Engine.Portfolio;
