/*
 * Adds one variable to a profile in the nearest odata-client.env.json found by walking up from the
 * document's folder. When no such file exists, it creates one beside the document. The new JSON is
 * written to a temporary file in the same folder. It is swapped in only after confirming that the
 * nearest file and its contents are unchanged since they were read, so concurrent changes are
 * reported rather than overwritten. Results come back as an update record, and only cancellation
 * is thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace BraneNia.OData;

/// <summary>How an environment-file update ended.</summary>
internal enum ODataEnvironmentFileUpdateKind { Updated, AlreadyPresent, Conflict, Failed }

internal readonly record struct ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind Kind, string Path, string Error);

internal static class ODataEnvironmentFile
{
   private const string FileName = "odata-client.env.json";
   private static readonly JsonSerializerOptions Formatting = new() { WriteIndented = true };

   /// <summary>
   /// Checks the document's folder and then each parent up to the root, returning the first match
   /// or null.
   /// </summary>
   public static string FindNearest(string documentPath)
   {
      var directory = Path.GetDirectoryName(Path.GetFullPath(documentPath));
      while (!string.IsNullOrEmpty(directory))
      {
         var candidate = Path.Combine(directory, FileName);
         if (File.Exists(candidate)) return candidate;

         directory = Directory.GetParent(directory)?.FullName;
      }

      return null;
   }

   /// <summary>
   /// Walks the same folders as FindNearest and returns them all, nearest first.
   /// </summary>
   public static string[] GetSearchDirectories(string documentPath)
   {
      var directories = new List<string>();
      var directory = Path.GetDirectoryName(Path.GetFullPath(documentPath));
      while (!string.IsNullOrEmpty(directory))
      {
         directories.Add(directory);
         directory = Directory.GetParent(directory)?.FullName;
      }

      return directories.ToArray();
   }

   public static ODataEnvironmentFileUpdate MoveVariable(string documentPath, string profileName, string variableName, string value, CancellationToken cancellationToken = default)
   {
      string temporary = null;
      try
      {
         cancellationToken.ThrowIfCancellationRequested();
         var nearest = FindNearest(documentPath);
         var path = nearest ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(documentPath)), FileName);
         var existing = nearest is null ? "{}" : File.ReadAllText(path);
         // Validating the whole file for the profile first rejects broken content before any edit
         // is attempted.
         var current = ODataEnvironmentVariables.Parse(existing, profileName);
         if (current.Error is not null)
            return new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.Failed, path, current.Error);

         var root = JsonNode.Parse(existing) as JsonObject;
         if (root is null)
            return new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.Failed, path, "The configuration root must be an object.");

         // Profile names match case-insensitively. Two keys that differ only by case make
         // SingleOrDefault throw, which ends as a Failed result below.
         var key = root.Select(pair => pair.Key).SingleOrDefault(name => string.Equals(name, profileName, StringComparison.OrdinalIgnoreCase));
         JsonObject profile;

         if (key is null)
         {
            key = profileName;
            profile = new JsonObject();
            root.Add(key, profile);
         }
         else if (root[key] is JsonObject categorized)
            profile = categorized;
         else
            return new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.Failed, path, "The selected environment profile must be an object.");

         // An existing variable is never overwritten: an equal value reports AlreadyPresent and a
         // different one reports Conflict.
         if (profile.TryGetPropertyValue(variableName, out var existingValue))
            return (existingValue?.GetValue<string>() == value)
               ? new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.AlreadyPresent, path, null)
               : new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.Conflict, path, "The selected profile already defines this variable with a different value.");

         profile.Add(variableName, value);
         var json = root.ToJsonString(Formatting);
         cancellationToken.ThrowIfCancellationRequested();
         var directory = Path.GetDirectoryName(path);
         Directory.CreateDirectory(directory);
         // The temporary file sits in the target folder so that the final replace or move stays on
         // the same volume. It is written as UTF-8 without a byte order mark.
         temporary = Path.Combine(directory, ".odata-client.env." + Guid.NewGuid().ToString("N") + ".tmp");
         File.WriteAllText(temporary, json, new UTF8Encoding(false));

         cancellationToken.ThrowIfCancellationRequested();
         // Repeating the lookup catches a closer environment file that appeared while the new
         // content was being prepared.
         if (!string.Equals(FindNearest(documentPath), nearest is null ? null : path, StringComparison.OrdinalIgnoreCase))
            return new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.Failed, path, "The nearest environment file changed concurrently. Review it and try again.");
         if (nearest is not null)
         {
            if (!File.Exists(path) || !string.Equals(File.ReadAllText(path), existing, StringComparison.Ordinal))
               return new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.Failed, path, "The environment file changed concurrently. Review it and try again.");

            File.Replace(temporary, path, null);
         }
         else
         {
            if (File.Exists(path))
               return new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.Failed, path, "An environment file appeared concurrently. Review it and try again.");

            File.Move(temporary, path);
         }

         // Clearing the name stops the finally block from deleting the file that was just moved
         // into place.
         temporary = null;
         return new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.Updated, path, null);
      }
      catch (OperationCanceledException)
      {
         throw;
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or JsonException or InvalidOperationException or ArgumentException)
      {
         return new ODataEnvironmentFileUpdate(ODataEnvironmentFileUpdateKind.Failed, null, "Could not update the environment file. " + exception.Message);
      }
      finally
      {
         if (temporary is not null)
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
      }
   }
}
