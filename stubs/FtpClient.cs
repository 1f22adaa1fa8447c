/*
 * Stand-in for the FTP client library that FtpSend and FtpReceive use, which is not here: only
 * the members they call, each handed on to FluentFTP. GetFileList returns the server's raw LIST
 * lines, which FtpReceive parses by ServerOS.
 */
using System;
using System.IO;
using System.Linq;
using FluentFTP;

public enum OSType
{
    Unknown,
    Unix,
    Win
}

public class FtpClient
{
    private readonly FluentFTP.FtpClient client = new FluentFTP.FtpClient();

    public string Server { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public int Port { get; set; } = 21;
    public bool VerboseDebugging
    {
        get { return client.Config.LogToConsole; }
        set { client.Config.LogToConsole = value; }
    }

    public bool BinaryMode
    {
        get { return client.Config.DownloadDataType == FtpDataType.Binary; }
        set { client.Config.DownloadDataType = client.Config.UploadDataType = value ? FtpDataType.Binary : FtpDataType.ASCII; }
    }

    public OSType ServerOS
    {
        get
        {
            switch (client.ServerOS)
            {
                case FtpOperatingSystem.Unix: return OSType.Unix;
                case FtpOperatingSystem.Windows: return OSType.Win;
                default: return OSType.Unknown;
            }
        }
    }

    public void Login()
    {
        client.Host = Server;
        client.Port = Port;
        client.Credentials = new System.Net.NetworkCredential(Username, Password);
        client.Connect();
    }

    public void ChangeDir(string dir)
    {
        client.SetWorkingDirectory(dir);
    }

    public string[] GetFileList(string mask)
    {
        return client.GetListing(mask, FtpListOption.ForceList)
            .Where(item => item.Type == FtpObjectType.File).Select(item => item.Input).ToArray();
    }

    public void Download(string remoteFile, string localFile)
    {
        client.DownloadFile(localFile, remoteFile, FtpLocalExists.Overwrite);
    }

    public void UploadDirectory(string localDir, bool recurse, string mask)
    {
        localDir = localDir.TrimEnd('\\', '/');
        foreach (string file in Directory.GetFiles(localDir, mask, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
        {
            string remote = file.Substring(localDir.Length + 1).Replace('\\', '/');
            client.UploadFile(file, remote, FtpRemoteExists.Overwrite, true);
        }
    }

    public void Close()
    {
        client.Disconnect();
    }
}
