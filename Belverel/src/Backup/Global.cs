/*
 * Values shared by the backup tasks. APP_ID is the extra entropy with which task values are
 * protected when saved and unprotected when read.
 */
using System;

namespace Belverel.Backup
{
    public sealed class Global
    {
        public static readonly Guid APP_ID = new Guid("5d1c2f0e-8a47-4b6e-9c3d-2f7a1e6b4c90");
    }
}
