namespace DuplicateDetection.BackgroundService
{
    // Where the service's CRM connection string comes from.
    public interface IConnectionStringProvider
    {
        string ConnectionString { get; }
    }
}
