/*
 * Holds one action's data, IDs and outcome as public mutable fields; ResultStatus starts at
 * ActionStatus.NULL, and nothing here checks or fills the other fields.
 */
using System;
using PrintShopServer.PrintShopWeb;

namespace PrintShopServer.Diagnostics
{
    public class ActionSimulationData
    {
        public ActionSimulationData() { }
        public string cActionData;
        public int nActionID;
        public int nActionTypeID;
        public ActionStatus ResultStatus = ActionStatus.NULL;
        public object Result;
        public object ResultData;
        public Exception exception;
        public int nSimulatedPauseDuration;
    }
}
