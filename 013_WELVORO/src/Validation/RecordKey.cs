/*
 * Declares a seven-string key record whose equality compares every field by value.
 */
namespace Validation;

internal sealed record RecordKey(
    string First,
    string Second,
    string Third,
    string Fourth,
    string Fifth,
    string Sixth,
    string Seventh);
