/*
 * Wraps file access behind IFileSystem. Path.Combine returns an absolute second path unchanged, so
 * only relative paths land under the application's base directory.
 */
using System;
using System.IO;

namespace Fenlario.NET.Sdk.ToolsAndHelpers;

internal interface IFileSystem
{
    string GetPathRelativeToAssembly(string path);
    void AppendAllText(string path, string text);
}

internal class FileSystem : IFileSystem
{
    public string GetPathRelativeToAssembly(string path) => Path.Combine(AppContext.BaseDirectory, path);

    public void AppendAllText(string path, string text) => File.AppendAllText(path, text);
}
