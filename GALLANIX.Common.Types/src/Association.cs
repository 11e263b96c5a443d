using System;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// A primary value and the value associated with it, such as an alias and its target.
    /// </summary>
    [Serializable]
    public class Association<TPrimary, TAssociated>
    {
        public TPrimary PrimaryValue { get; private set; }
        public TAssociated AssociatedValue { get; private set; }

        public Association(TPrimary primary, TAssociated associated)
        {
            PrimaryValue = primary;
            AssociatedValue = associated;
        }
    }
}
