/*
 * A serializable result record for a helper action, tied to its request by a Guid, with optional
 * slots whose meaning depends on the action.
 */
using System;
using System.Collections.Generic;
using GALLANIX.Common.Types;

namespace MigrationEngine
{
    [Serializable]
    public class HelperActionResultData
    {
        public string action;
        public System.Guid requestMessageId;
        public bool success;
        public string reason;

        public Nullable<int> intValue1;
        public Nullable<int> intValue2;
        public Nullable<bool> boolValue1;
        public Nullable<bool> boolValue2;
        public string strValue1;
        public string strValue2;
        public string strValue3;
        public Nullable<double> doubleValue1;
        public DetailedResults detailedResultsDict;
        public List<string> stringList;

        /// <summary>
        /// Every result starts as failed with an empty reason, so success stays false unless it is
        /// set. All optional slots stay null until filled.
        /// </summary>
        public HelperActionResultData(string strAction, Guid gRequestMessageId)
        {
            action = strAction;
            requestMessageId = gRequestMessageId;
            reason = "";
            success = false;
        }
    }
}
