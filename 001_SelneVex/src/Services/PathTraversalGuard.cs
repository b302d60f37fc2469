using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace SelneVex.Services;

/// <summary>
/// Validates user-supplied file paths to prevent directory traversal (path traversal) attacks.
/// All path-taking API endpoints must use this guard before any file system operation.
/// </summary>
public class PathTraversalGuard
{
    /// <summary>
    /// Combines a trusted base path with a user-supplied relative path and verifies that
    /// the resolved path is still within the base. Throws <see cref="SecurityException"/>
    /// if the resolved path escapes the base directory (e.g. via "../" sequences).
    /// </summary>
    /// <param name="basePath">The trusted base directory (already validated, e.g. site public folder).</param>
    /// <param name="userInput">The user-supplied relative path fragment.</param>
    /// <returns>The fully resolved, safe path.</returns>
    public string SafeResolvePath(string basePath, string userInput)
    {
        // Empty or whitespace input is rejected rather than treated as the base folder.
        if (string.IsNullOrWhiteSpace(userInput))
            throw new SecurityException("Path input cannot be empty.");

        // Normalise the base path to its full, canonical form.
        var normalizedBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar)
                           + Path.DirectorySeparatorChar;

        // Combine base + user input, then resolve to full path (which collapses "..").
        var combined = Path.Combine(basePath, userInput);
        // If userInput is rooted, Path.Combine drops basePath, so the resolved path is only
        // accepted when the prefix check below still finds it under the base.
        var resolved = Path.GetFullPath(combined);

        // The resolved path must start with the normalised base path.
        // An exact match (user input = base itself) is also allowed.
        var normalizedBaseNoTrailing = normalizedBase.TrimEnd(Path.DirectorySeparatorChar);

        // Input that resolves to the base itself, such as "." or "sub/..", has no trailing
        // separator and is only accepted by this exact comparison.
        var pathComparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                           ? StringComparison.OrdinalIgnoreCase
                           : StringComparison.Ordinal;
        var isExactMatch   = string.Equals(resolved, normalizedBaseNoTrailing, pathComparison);
        // Comparing against the base with its trailing separator keeps a sibling such as
        // "/srv/site2" from passing as inside "/srv/site", since "/srv/site2/x" does not start
        // with "/srv/site/".
        var isWithinBase   = resolved.StartsWith(normalizedBase, pathComparison);

        if (!isExactMatch && !isWithinBase)
            throw new SecurityException(
                $"Path traversal attempt detected: '{userInput}' escapes base path '{basePath}'.");

        return resolved;
    }

    /// <summary>
    /// Returns true when the user-supplied path is safely within the base directory,
    /// false when it would be a traversal attempt.
    /// </summary>
    public bool IsSafeRelativePath(string basePath, string userInput)
    {
        try
        {
            SafeResolvePath(basePath, userInput);
            return true;
        }
        catch (SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tries to resolve the user-supplied path within each of the given base directories
    /// in turn and returns the first path that stays within its base.
    /// </summary>
    public bool TryResolveWithinAny(IEnumerable<string> basePaths, string userInput, out string resolved)
    {
        // resolved stays empty whenever the method returns false.
        resolved = string.Empty;
        if (string.IsNullOrWhiteSpace(userInput))
            return false;

        // Bases are tried in enumeration order, so when several accept the input, the earliest one
        // decides the result.
        foreach (var basePath in basePaths)
        {
            // Blank entries are skipped, so a list with no usable base returns false.
            if (string.IsNullOrWhiteSpace(basePath))
                continue;

            try
            {
                resolved = SafeResolvePath(basePath, userInput);
                return true;
            }
            catch (SecurityException)
            {
                // Try the next base path.
            }
            catch (ArgumentException)
            {
                // Invalid characters in the combined path — skip.
            }
        }

        return false;
    }
}
