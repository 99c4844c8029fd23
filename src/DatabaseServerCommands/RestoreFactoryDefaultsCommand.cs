/*
 * Serializable command that restores factory defaults for a data type, turns DataCache updates
 * off, publishes FactoryDefaultsRestoredEventArgs and returns the restore result. A failing
 * restore throws before updates are disabled or anything is published.
 */
using System;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.DatabaseServer;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.EventMediatorPublishableEvents;

namespace Torrimex.Navsuite.DatabaseServerCommands
{
    [Serializable()]
    public class RestoreFactoryDefaultsCommand : ICommand
    {
        private DataType _DataType;

        public RestoreFactoryDefaultsCommand(DataType dataType)
        {
            _DataType = dataType;
        }

        public object Execute()
        {
            object result =
                DataRecovery.RestoreFactoryDefaults(_DataType);

            DataCache.Instance.DisableUpdates = true;

            EventMediatorFacade.Publish(new FactoryDefaultsRestoredEventArgs(_DataType));

            return result;
        }
    }
}
