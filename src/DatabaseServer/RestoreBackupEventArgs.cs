/*
 * Event data naming the DataType whose restore is starting, has succeeded or has failed.
 */
using System;
using Torrimex.Navsuite.DataCommon;

namespace Torrimex.Navsuite.DatabaseServer
{
    public class RestoreBackupEventArgs: EventArgs
    {
        public DataType DataType;

        public RestoreBackupEventArgs(DataType dataType)
            : base()
        {
            DataType = dataType;
        }
    }

}
