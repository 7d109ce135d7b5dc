/*
 * Helpers for path strings. They normalize separators, expand a %DEFAULT% placeholder and
 * environment variables, and join two parts while handling quotes and leading separators. They
 * also check for invalid characters, find the executing directory with a trailing separator, quote
 * paths containing separator characters, and extract a lower-cased drive prefix. The methods are
 * independent, and most return null or empty input unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ZalleTor.App.Base.Utility;

public static class PathUtility
{
    public const string ALTERNATIVE_DIRECTORY_SEPARATOR = "/";
    public const string QUOTE = "\"";
    public static readonly string DIRECTORY_SEPARATOR =
        new string(Path.DirectorySeparatorChar, 1);

    public static string FixRawPath(string path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            // Trims the path and converts '/' to the platform separator. On Windows, " C:/a/b "
            // becomes "C:\a\b".
            path = path.Trim().Replace(
                ALTERNATIVE_DIRECTORY_SEPARATOR, DIRECTORY_SEPARATOR);
        }
        return path;
    }

    public static string ReplaceAllPathVariables(string path, string defaultPath)
    {
        if (!string.IsNullOrEmpty(path))
        {
            // The placeholder is replaced first, so environment variables inside defaultPath are
            // expanded too.
            path = PathUtility.ReplaceDefaultPathVariable(path, defaultPath);
            path = PathUtility.ReplaceEnvironmentPathVariables(path);
        }
        return path;
    }

    public static string ReplaceDefaultPathVariable(string path, string defaultPath)
    {
        if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(defaultPath))
        {
            // The match ignores case, so %default% is replaced as well.
            path = Regex.Replace(path, "%DEFAULT%", defaultPath, RegexOptions.IgnoreCase);
        }
        return path;
    }

    public static string ReplaceEnvironmentPathVariables(string path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            path = Environment.ExpandEnvironmentVariables(path);
        }
        return path;
    }

    public static string Combine(string start, string end)
    {
        string combined = null;

        // A null end counts as empty, and a null or empty start makes the result just end.
        if (string.IsNullOrEmpty(end))
        {
            end = string.Empty;
        }

        if (string.IsNullOrEmpty(start))
        {
            start = string.Empty;
        }
        else
        {
            // Quote stripping and leading-separator removal run only when start is non-empty, so
            // with an empty start, end keeps its quotes and leading separators.
            start = PathUtility.RemoveQuotes(start);
            end = PathUtility.RemoveQuotes(end);

            // Leading separators are removed because Path.Combine would treat a rooted end as
            // absolute and discard start. For example, "C:\app" with "\bin" gives "C:\app\bin".
            while (end.StartsWith(PathUtility.DIRECTORY_SEPARATOR))
            {
                end = end.Remove(0, PathUtility.DIRECTORY_SEPARATOR.Length);
            }
        }

        try
        {
            combined = Path.Combine(start, end);
        }
        catch (ArgumentException)
        {
            // When Path.Combine rejects the input, the parts are joined by hand with exactly one
            // separator between them.
            if (start.EndsWith(PathUtility.DIRECTORY_SEPARATOR))
                combined = start + end;
            else
                combined = start + PathUtility.DIRECTORY_SEPARATOR + end;
        }
        return combined;
    }

    public static bool ContainsInvalidPathChars(string path)
    {
        bool contains = false;

        if (path != null)
        {
            // Any invalid character makes the index non-negative. A null path reports false.
            contains = ((path.LastIndexOfAny(Path.GetInvalidPathChars())) >= 0);
        }

        return contains;
    }

    public static string GetExecutingDirectory()
    {
        string dir;
        try
        {
            dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The trailing separator lets callers append a file name directly.
            if (!dir.EndsWith(DIRECTORY_SEPARATOR))
            {
                dir += DIRECTORY_SEPARATOR;
            }
        }
        catch
        {
            // Any failure falls back to the current directory written as "." plus a separator.
            dir = ("." + DIRECTORY_SEPARATOR);
        }
        return dir;
    }

    public static string RemoveQuotes(string path)
    {
        return StringUtility.RemoveFromStartEnd(path, QUOTE);
    }

    public static string CheckQuotes(string path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            // ContainesSeparator looks for Unicode separator characters such as a space, not
            // directory separators. So "C:\Program Files\x" gets quoted, while "C:\dir\x" and
            // already-quoted text are left alone.
            if (ContainesSeparator(path) && (!path.StartsWith(QUOTE)))
            {
                path = QUOTE + path + QUOTE;
            }
        }
        return path;
    }

    public static string GetDriveLetter(string path)
    {
        string drive = string.Empty;
        path = PathUtility.FixRawPath(path);
        path = PathUtility.RemoveQuotes(path);

        if (Path.IsPathRooted(path))
        {
            drive = Path.GetPathRoot(path);
            // For a UNC root there is no ':', so index is -1 and an empty string is left; on Unix
            // the root "/" stays "/".
            int index = drive.IndexOf(Path.VolumeSeparatorChar);
            // For "C:\dir", the root "C:\" is cut to "C:" and then lower-cased to "c:".
            drive = drive.Substring(0, index + 1);
        }

        return drive.ToLower();
    }

    /// <summary>
    /// Char.IsSeparator is true for Unicode space, line and paragraph separators, including ' ',
    /// and false for '\' and '/'.
    /// </summary>
    public static bool ContainesSeparator(string path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            foreach (char chr in path)
            {
                if (Char.IsSeparator(chr))
                {
                    return true;
                }
            }
        }
        return false;
    }

}
