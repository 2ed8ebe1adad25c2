namespace BraneNia.Connections;

public interface IEnvironmentProfileStore
{
    Task AddAsync(EnvironmentProfile profile, CancellationToken cancellationToken);
    Task RemoveAsync(EnvironmentProfile profile, CancellationToken cancellationToken);
    Task SetCurrentAsync(EnvironmentProfile profile, CancellationToken cancellationToken);
    Task RenameAsync(string name, string newName, CancellationToken cancellationToken);
    Task<EnvironmentProfile?> FindAsync(string name, CancellationToken cancellationToken);
    Task<IReadOnlyList<EnvironmentProfile>> ListAsync(CancellationToken cancellationToken);
    Task<string?> GetCurrentNameAsync(CancellationToken cancellationToken);
}
