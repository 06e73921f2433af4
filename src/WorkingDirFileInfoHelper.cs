/*
 * Turns a possibly relative path into a file-info object. The working-directory service resolves
 * the path, the file service checks that it exists, and the factory wraps it.
 */
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using SystemInterface.IO;

internal sealed class WorkingDirFileInfoHelper : IFileInfoHelper
{
    readonly IFileInfoFactory fileInfoFactory;
    private readonly IWorkingDir _workingDir;
    private readonly IFile _file;

    public WorkingDirFileInfoHelper(ELLEDEX.Monitor.CommandHandlers.Utils.IWorkingDir workingDir, SystemInterface.IO.IFile file,
        IFileInfoFactory fileInfoFactory)
    {
        this.fileInfoFactory = fileInfoFactory;
        _workingDir = workingDir;
        _file = file;
    }

    public IFileInfo GetFileInfoForPath(string filePath)
    {
        var correctPath = _workingDir.GetAbsoluteOrWorkingAgentPath(filePath);
        if (!_file.Exists(correctPath))
        {
            // A missing file yields null rather than an object, so callers must check for it.
            return null;
        }

        return fileInfoFactory.Create(correctPath);
    }
}
