/*
 * An immutable value pairing a step index with burst and shock amounts.
 */
namespace App.Memory;
internal readonly record struct ShockEvent(int Step, double Burst, double Shock);
