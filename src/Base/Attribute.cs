namespace PwbServerAddin.Base
{
    using System;
    using Aras.IOM;
    using PwbArasCommon;


    /// <summary>Class Attribute</summary>
    public abstract class Attribute
    {
        private string _Direction;
        private string _InnovatorName;
        private string _RelationType;

        /// <summary>
        /// Gets the direction.
        /// </summary>
        /// <value>The direction.</value>
        public string Direction { get { return _Direction; } protected set { _Direction = value; } }
        /// <summary>
        /// Gets the name of the innovator.
        /// </summary>
        /// <value>The name of the innovator.</value>
        public string InnovatorName { get { return _InnovatorName; } protected set { _InnovatorName = value; } }
        /// <summary>
        /// Gets the type of the relation.
        /// </summary>
        /// <value>The type of the relation.</value>
        public string RelationType { get { return _RelationType; } protected set { _RelationType = value; } }
    }
}
