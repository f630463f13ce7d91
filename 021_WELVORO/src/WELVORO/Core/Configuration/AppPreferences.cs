/*
 * Declares two credential-source enums with identical five members in identical order, None first.
 */
using System.Text.Json;
using WELVORO.Core.Models;

namespace WELVORO.Core.Configuration;

public enum RithmicCredentialSource
{
    None,
    Explicit,
    Store,
    SecretFiles,
    Configuration
}

public enum CqgCredentialSource
{
    None,
    Explicit,
    Store,
    SecretFiles,
    Configuration
}
