/*
 * Edits a Windows Installer database in place through msi.dll. OpenDatabase must run first to fill
 * the shared handle; InsertFile and SetProperty then write to the Binary and Property tables, and
 * CloseDatabase releases the handle. Each write method commits before it returns, and any nonzero
 * msi.dll result is thrown as a Win32Exception that carries that code.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Deployment
{
    class MsiUpdate
    {
        /// <summary>
        /// Zero until OpenDatabase succeeds and again after CloseDatabase; every query and commit
        /// uses it.
        /// </summary>
        IntPtr databaseHandle = IntPtr.Zero;

        [DllImport("msi.dll")]
        static extern int MsiOpenDatabase(String databasePath, MsiDbOpen dbOpen, out IntPtr phDatabase);

        [DllImport("msi.dll")]
        static extern int MsiCloseHandle(IntPtr hAny);

        [DllImport("msi.dll")]
        static extern int MsiDatabaseOpenView(IntPtr phDatabase, String query, out IntPtr phView);

        [DllImport("msi.dll")]
        static extern IntPtr MsiCreateRecord(int cParams);

        [DllImport("msi.dll")]
        static extern int MsiRecordSetStream(IntPtr hRecord, int iField, String strFilePath);

        [DllImport("msi.dll")]
        static extern int MsiRecordSetString(IntPtr hRecord, int iField, String szValue);

        [DllImport("msi.dll")]
        static extern int MsiViewExecute(IntPtr hView, IntPtr hRecord);

        [DllImport("msi.dll")]
        static extern int MsiDatabaseCommit(IntPtr hDatabase);

        [DllImport("msi.dll")]
        static extern int MsiSetProperty(IntPtr hDatabase, String name, String Value);

        enum MsiDbOpen
        {
            MSIDBOPEN_READONLY = 0,
            MSIDBOPEN_TRANSACT = 1,
            MSIDBOPEN_DIRECT = 2,
            MSIDBOPEN_CREATE = 3,
            MSIDBOPEN_CREATEDIRECT = 4
        }

        public void OpenDatabase(String path)
        {
            // The msi.dll error code becomes the Win32Exception's NativeErrorCode.
            int rc = MsiOpenDatabase(path, MsiDbOpen.MSIDBOPEN_DIRECT, out databaseHandle);
            if (rc != 0)
                throw new Win32Exception(rc);
        }

        /// <summary>
        /// MSI record fields are numbered from 1, so value i goes into field i+1. When setting a
        /// field fails, the record is closed before the throw, so the caller never holds a handle
        /// it would have to release.
        /// </summary>
        IntPtr CreateStringRecord(params String[] values)
        {
            IntPtr record = MsiCreateRecord(values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                int rc = MsiRecordSetString(record, i + 1, values[i]);
                if (rc != 0)
                {
                    MsiCloseHandle(record);
                    throw new Win32Exception(rc);
                }
            }
            return record;
        }

        public void InsertFile(String name, String filePath)
        {
            // Each ? placeholder takes the record field in the same position, so Name is field 1
            // and Data is field 2.
            String sqlInsert = "INSERT INTO `Binary` (`Name`, `Data`) VALUES (?, ?)";
            String sqlDelete = "DELETE FROM `Binary` WHERE `Name` = ?";
            IntPtr viewHandle;
            IntPtr recordValues;
            int rc;

            // The new row is read from the file before the old row is deleted, since direct mode
            // has no rollback: a file that is missing or unreadable leaves the old row in place.
            recordValues = MsiCreateRecord(2);
            try
            {
                rc = MsiRecordSetString(recordValues, 1, name);
                if (rc != 0)
                    throw new Win32Exception(rc);

                // Field 2 is filled from the contents of the file at filePath, not from the path
                // text.
                rc = MsiRecordSetStream(recordValues, 2, filePath);
                if (rc != 0)
                    throw new Win32Exception(rc);

                // Deleting any row with the same Name first lets the insert succeed for a name
                // that already exists, because Name is the key of the Binary table.
                rc = MsiDatabaseOpenView(databaseHandle, sqlDelete, out viewHandle);

                if (rc == 0)
                {
                    IntPtr nameValues = CreateStringRecord(name);
                    rc = MsiViewExecute(viewHandle, nameValues);
                    MsiCloseHandle(nameValues);
                    MsiCloseHandle(viewHandle);
                    if (rc != 0)
                        throw new Win32Exception(rc);
                }
                else
                {
                    throw new Win32Exception(rc);
                }

                rc = MsiDatabaseOpenView(databaseHandle, sqlInsert, out viewHandle);
                        
                if(rc == 0)
                {
                    rc = MsiViewExecute(viewHandle, recordValues);
                    MsiCloseHandle(viewHandle);
                    if (rc != 0)
                        throw new Win32Exception(rc);
                }
                else
                {
                    throw new Win32Exception(rc);
                }
            }
            finally
            {
                // The two-field record is closed on every exit from the block, including when a
                // step throws.
                MsiCloseHandle(recordValues);
            }

            // The commit runs only after both the delete and the insert have succeeded.
            rc = MsiDatabaseCommit(databaseHandle);
            if (rc != 0)
                throw new Win32Exception(rc);
        }

        /// <summary>
        /// Tries an INSERT first and treats a nonzero result as "the property already exists", then
        /// runs an UPDATE instead. Setting a new property adds one row; setting an existing one
        /// makes the insert fail and the value is updated.
        /// </summary>
        public void SetProperty(String property, String value)
        {
            String sqlUpdate = "UPDATE `Property` SET `Property`.`Value` = ? WHERE `Property` = ?";
            String sqlInsert = "INSERT INTO `Property` (`Property`, `Value`) VALUES (?, ?)";
            IntPtr viewHandle;
            IntPtr recordValues;
            int rc = MsiDatabaseOpenView(databaseHandle, sqlInsert, out viewHandle);
            if (rc == 0)
            {
                recordValues = CreateStringRecord(property, value);
                rc = MsiViewExecute(viewHandle, recordValues);
                MsiCloseHandle(recordValues);
                MsiCloseHandle(viewHandle);
                if (rc != 0)
                {
                    rc = MsiDatabaseOpenView(databaseHandle, sqlUpdate, out viewHandle);
                    if (rc == 0)
                    {
                        // The arguments are the reverse of the insert's because SET's ? comes
                        // before WHERE's ? in the statement.
                        recordValues = CreateStringRecord(value, property);
                        rc = MsiViewExecute(viewHandle, recordValues);
                        MsiCloseHandle(recordValues);
                        MsiCloseHandle(viewHandle);
                        if (rc != 0)
                            throw new Win32Exception(rc);
                    }
                    else
                    {
                        throw new Win32Exception(rc);
                    }
                }
                // The commit runs after either the insert or the update has succeeded.
                rc = MsiDatabaseCommit(databaseHandle);
                if (rc != 0)
                    throw new Win32Exception(rc);
            }
            else
            {
                throw new Win32Exception(rc);
            }
        }

        /// <summary>
        /// After the first call the handle is zero, so a second call does nothing.
        /// </summary>
        public void CloseDatabase()
        {
            if (databaseHandle != IntPtr.Zero)
            {
                MsiCloseHandle(databaseHandle);
                databaseHandle = IntPtr.Zero;
            }
        }
    }
}
