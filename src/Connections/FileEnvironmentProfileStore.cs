/*
 * Keeps environment profiles and the current selection in one JSON catalog file inside a
 * directory. Every change goes through UpdateAsync, which takes an exclusive lock file, reads the
 * catalog, applies a transform, validates the result, stamps a new revision and writes through a
 * temporary file. When catalog.json is missing, reads rebuild a catalog from per-profile
 * "profile-*.json" files and a "current" file. When the directory is missing, reads return an
 * empty catalog. Name matching ignores case.
 */
using System.Text.Json;

namespace BraneNia.Connections;

/// <summary>File-backed store for named profiles and current selection.</summary>
public sealed class FileEnvironmentProfileStore(string directory) : IEnvironmentProfileStore {
	/// <summary>
	/// All name matching uses this comparer, so "Dev" and "dev" count as the same profile.
	/// </summary>
	private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
	private string CatalogPath => Path.Combine(directory, "catalog.json");

	public Task AddAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
		=> UpdateAsync(catalog => {
			if (Find(catalog, profile.Name) is not null)
				throw new ConnectionConfigurationException($"Environment '{profile.Name}' already exists.");
			return catalog with { Profiles = [.. catalog.Profiles, profile] };
		}, cancellationToken);

	public Task RemoveAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
		=> UpdateAsync(catalog => {
			// The stored profile with this name must compare equal to the one passed, so a caller
			// holding a copy that has since changed gets an error instead.
			EnsureStored(catalog, profile);
			// Removing the selected profile also clears the selection.
			return catalog with {
				Current = Names.Equals(catalog.Current, profile.Name) ? null : catalog.Current,
				Profiles = [.. catalog.Profiles.Where(item => !Names.Equals(item.Name, profile.Name))],
			};
		}, cancellationToken);

	public Task SetCurrentAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
		=> UpdateAsync(catalog => {
			EnsureStored(catalog, profile);
			return catalog with { Current = profile.Name };
		}, cancellationToken);

	public Task RenameAsync(string name, string newName, CancellationToken cancellationToken) {
		EnvironmentProfile.ValidateName(name);
		EnvironmentProfile.ValidateName(newName);
		return UpdateAsync(catalog => {
			var existing = Find(catalog, name) ?? throw new ConnectionConfigurationException($"Environment '{name}' does not exist.");
			// A case-only rename such as "dev" to "Dev" skips the duplicate check, because the
			// only match is the profile being renamed.
			if (!Names.Equals(name, newName) && Find(catalog, newName) is not null)
				throw new ConnectionConfigurationException($"Environment '{newName}' already exists.");
			var replacement = new EnvironmentProfile(newName, existing.OrganizationUrl, existing.AppAuthentication, existing.UserAuthentication);
			return catalog with {
				Current = Names.Equals(catalog.Current, name) ? newName : catalog.Current,
				Profiles = [.. catalog.Profiles.Select(item => Names.Equals(item.Name, name) ? replacement : item)],
			};
		}, cancellationToken);
	}

	public Task SaveAsync(Guid expectedRevision, EnvironmentProfile[] profiles, string? current, CancellationToken cancellationToken)
		=> UpdateAsync(catalog => {
			// This is an optimistic concurrency check against the Revision the caller last read. A
			// catalog rebuilt from the per-profile files carries Guid.Empty.
			if (catalog.Revision != expectedRevision)
				throw new ConnectionConfigurationException("The environment catalog changed. Reload it before saving.");
			return catalog with { Current = current, Profiles = profiles };
		}, cancellationToken);

	public Task ImportAsync(EnvironmentProfile[] profiles, string? current, CancellationToken cancellationToken) {
		// Checks the incoming set before taking the lock, using a placeholder revision. Duplicate
		// names, or a current name missing from the given profiles, throw.
		ValidateCatalog(new(Guid.Empty, current, profiles));
		return UpdateAsync(catalog => {
			var merged = catalog.Profiles.ToList();
			foreach (var profile in profiles) {
				// A profile whose name and settings match a stored one is skipped. The same name
				// with different settings throws.
				var existing = merged.Find(item => Names.Equals(item.Name, profile.Name));
				if (existing is null) merged.Add(profile);
				else if (existing.OrganizationUrl != profile.OrganizationUrl || existing.AppAuthentication != profile.AppAuthentication || existing.UserAuthentication != profile.UserAuthentication)
					throw new ConnectionConfigurationException($"Environment '{profile.Name}' conflicts with an existing profile.");
			}
			// Returning the same instance tells UpdateAsync to skip the write. The imported
			// current name only fills an empty selection and never replaces an existing one.
			return merged.Count == catalog.Profiles.Length && (current is null || catalog.Current is not null)
				? catalog
				: catalog with { Current = catalog.Current ?? current, Profiles = [.. merged] };
		}, cancellationToken);
	}

	public async Task<string[]> ImportVsixAsync(string source, EnvironmentProfile[] profiles, string? current, CancellationToken cancellationToken) {
		// The source must be a GUID in "N" form, which is 32 hex digits without hyphens.
		if (!Guid.TryParseExact(source, "N", out _)) throw new ConnectionConfigurationException("Expected a Visual Studio settings source identifier.");

		var renamed = new List<string>();
		await UpdateAsync(catalog => {
			// Each source is imported once. A repeat leaves the catalog as it is and returns an
			// empty list.
			if (catalog.VsixImports?.Contains(source, StringComparer.Ordinal) == true) return catalog;
			var merged = catalog.Profiles.ToList();
			var selected = catalog.Current;
			foreach (var profile in profiles) {
				var name = profile.Name;
				var existing = merged.Find(item => Names.Equals(item.Name, name));
				if (existing is null) merged.Add(profile);
				else if (existing.OrganizationUrl != profile.OrganizationUrl || existing.AppAuthentication != profile.AppAuthentication || existing.UserAuthentication != profile.UserAuthentication) {
					// The loop tries " VS", then " VS 2", " VS 3" and so on until a name is free.
					// It truncates the base so the result stays within 64 characters. For a
					// 63-character name, the first 61 characters plus " VS" give 64.
					for (var attempt = 1; ; attempt++) {
						var suffix = attempt == 1 ? " VS" : $" VS {attempt}";
						name = profile.Name[..Math.Min(profile.Name.Length, 64 - suffix.Length)].TrimEnd() + suffix;
						if (!merged.Any(item => Names.Equals(item.Name, name))) break;
					}
					merged.Add(new(name, profile.OrganizationUrl, profile.AppAuthentication, profile.UserAuthentication));
					renamed.Add($"{profile.Name} → {name}");
				}
				// The match uses the incoming name, but the selection takes the name actually
				// stored, which may be the renamed one.
				if (selected is null && Names.Equals(current, profile.Name)) selected = name;
			}
			// The source is recorded even when no profile was added.
			return catalog with { Current = selected, Profiles = [.. merged], VsixImports = [.. catalog.VsixImports ?? [], source] };
		}, cancellationToken).ConfigureAwait(false);
		// The callback fills this list with "old → new" entries, but only for profiles that had to
		// be renamed.
		return [.. renamed];
	}

	public async Task<EnvironmentProfile?> FindAsync(string name, CancellationToken cancellationToken)
		=> Find(await ReadCatalogAsync(cancellationToken).ConfigureAwait(false), EnvironmentProfile.ValidateName(name));

	public async Task<IReadOnlyList<EnvironmentProfile>> ListAsync(CancellationToken cancellationToken)
		=> (await ReadCatalogAsync(cancellationToken).ConfigureAwait(false)).Profiles.OrderBy(profile => profile.Name, Names).ToArray();

	public async Task<string?> GetCurrentNameAsync(CancellationToken cancellationToken)
		=> (await ReadCatalogAsync(cancellationToken).ConfigureAwait(false)).Current;

	public async Task<ProfileCatalog> ReadCatalogAsync(CancellationToken cancellationToken) {
		// A missing file or directory falls through to the per-profile files below. Malformed JSON
		// throws.
		cancellationToken.ThrowIfCancellationRequested();
		try {
			var catalog = await ReadAsync(CatalogPath, ProfileJson.Default.ProfileCatalog, cancellationToken).ConfigureAwait(false);
			ValidateCatalog(catalog);
			return catalog;
		} catch (FileNotFoundException) {
		} catch (DirectoryNotFoundException) {
		} catch (JsonException) {
			throw InvalidCatalog();
		}

		try {
			var profiles = new List<EnvironmentProfile>();
			// The files are read in ordinal file-name order so the rebuilt catalog has a stable
			// order.
			foreach (var path in Directory.EnumerateFiles(directory, "profile-*.json").Order(StringComparer.Ordinal)) {
				try {
					var profile = await ReadAsync(path, ProfileJson.Default.EnvironmentProfile, cancellationToken).ConfigureAwait(false);
					// Each file name must be the lowercased profile name. A mismatch makes the
					// whole catalog invalid.
					if (Path.GetFileName(path) != $"profile-{profile.Name.ToLowerInvariant()}.json") throw InvalidCatalog();
					profiles.Add(profile);
				} catch (FileNotFoundException) { }
			}
			var current = await ReadLegacyCurrentAsync(cancellationToken).ConfigureAwait(false);
			// A current name that matches no profile becomes null instead of failing. A match
			// takes the profile's own casing.
			var catalog = new ProfileCatalog(Guid.Empty, profiles.Find(item => Names.Equals(item.Name, current))?.Name, [.. profiles]);
			ValidateCatalog(catalog);
			return catalog;
		} catch (DirectoryNotFoundException) {
			return new(Guid.Empty, null, []);
		} catch (JsonException) {
			throw InvalidCatalog();
		}
	}

	private async Task<string?> ReadLegacyCurrentAsync(CancellationToken cancellationToken) {
		try {
			return await File.ReadAllTextAsync(Path.Combine(directory, "current"), cancellationToken).ConfigureAwait(false);
		} catch (FileNotFoundException) {
			return null;
		}
	}

	private async Task UpdateAsync(Func<ProfileCatalog, ProfileCatalog> update, CancellationToken cancellationToken) {
		// The lock stays held for the whole read, transform and write, and is released when the
		// method returns.
		using var _ = await LockAsync(cancellationToken).ConfigureAwait(false);
		var current = await ReadCatalogAsync(cancellationToken).ConfigureAwait(false);
		var next = update(current);
		// An unchanged instance means there is nothing to write.
		if (ReferenceEquals(next, current)) return;
		ValidateCatalog(next);
		// Each write gets a fresh revision, so SaveAsync callers holding the old one are rejected.
		// Current is normalised to the stored casing, and a null Current stays null.
		next = next with { Revision = Guid.NewGuid(), Current = Find(next, next.Current)?.Name };
		// Writing first to a uniquely named file in the same directory leaves catalog.json
		// untouched if serialization fails.
		var temporary = Path.Combine(directory, $".{Guid.NewGuid():N}.tmp");
		try {
			await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
				await JsonSerializer.SerializeAsync(stream, next, ProfileJson.Default.ProfileCatalog, cancellationToken).ConfigureAwait(false);
			// A cancellation that arrives after serialization still stops the move, so the catalog
			// is not replaced.
			cancellationToken.ThrowIfCancellationRequested();
			File.Move(temporary, CatalogPath, overwrite: true);
		} finally {
			// After a successful move the temporary file no longer exists, and File.Delete does
			// nothing for a missing file.
			File.Delete(temporary);
		}
	}

	private async Task<FileStream> LockAsync(CancellationToken cancellationToken) {
		// The directory must exist before the lock file can be created in it.
		Directory.CreateDirectory(directory);
		var path = Path.Combine(directory, ".profiles.lock");
		// FileShare.None makes the open fail with IOException while another holder has the file.
		// The loop retries 40 times, 50 ms apart, and lets the 41st failure propagate.
		for (var attempt = 0; ; attempt++) {
			cancellationToken.ThrowIfCancellationRequested();
			try {
				return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			} catch (IOException) when (attempt < 40) {
				await Task.Delay(50, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private static async Task<T> ReadAsync<T>(string path, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, CancellationToken cancellationToken) {
		await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.Asynchronous);
		// A JSON document holding null is treated as malformed.
		return await JsonSerializer.DeserializeAsync(stream, type, cancellationToken).ConfigureAwait(false) ?? throw new JsonException();
	}

	private static EnvironmentProfile? Find(ProfileCatalog catalog, string? name)
		=> Array.Find(catalog.Profiles, profile => Names.Equals(profile.Name, name));

	private static void EnsureStored(ProfileCatalog catalog, EnvironmentProfile profile) {
		if (Find(catalog, profile.Name) != profile)
			throw new ConnectionConfigurationException($"Environment '{profile.Name}' changed or was removed. Retry with a saved profile.");
	}

	private static void ValidateCatalog(ProfileCatalog catalog) {
		var names = new HashSet<string>(Names);
		// Rejects a null profile array, null entries, duplicate names ignoring case, and a current
		// name not among the profiles.
		if (catalog.Profiles is null || catalog.Profiles.Any(profile => profile is null || !names.Add(profile.Name)) || catalog.Current is not null && !names.Contains(catalog.Current))
			throw InvalidCatalog();
	}

	private static ConnectionConfigurationException InvalidCatalog()
		=> new("The environment catalog is invalid. Check for duplicate names, malformed profiles, or a missing current profile.");
}
