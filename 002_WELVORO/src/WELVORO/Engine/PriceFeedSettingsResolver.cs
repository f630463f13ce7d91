namespace WELVORO.Engine;
