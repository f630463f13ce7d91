/*
 * Immutable holder for the parsed API key and flat-files storage settings.
 */
namespace Archive
{
    internal sealed record StorageCredentials(string ApiKey,
        string FlatFilesAccessKeyId,
        string FlatFilesSecretAccessKey,
        string FlatFilesEndpointUrl,
        string FlatFilesBucketName);
}
