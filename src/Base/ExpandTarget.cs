/*
 * Groups the PdmRelation objects that meet at one PdmObject; PdmTree keeps one instance per item
 * id for relations ending at an object and another for relations leaving it.
 */
using System.Collections.Generic;
using Aras.IOM;

namespace PwbServerAddin.Base
{
    internal class ExpandTarget
    {
        #region Fields

        private PdmObject _PdmObj;
        private List<PdmRelation> _PdmRels;

        #endregion Fields

        #region Constructor

        public ExpandTarget(PdmObject PdmObj)
        {
            _PdmObj = PdmObj;
            _PdmRels = new List<PdmRelation>();
        }

        #endregion Constructor

        #region Methodes

        public void AddPdmRelation(PdmRelation PdmRel)
        {
            _PdmRels.Add(PdmRel);
        }

        #endregion Methodes

        #region Properties

        public PdmObject PdmObj
        {
            get { return _PdmObj; }
            set { _PdmObj = value; }
        }

        /// <summary>
        /// Returns the live list, so relations added later through AddPdmRelation also appear in
        /// lists callers already hold.
        /// </summary>
        public List<PdmRelation> PdmRels
        {
            get { return _PdmRels; }
        }

        public string GetPdmObjKey()
        {
            return _PdmObj.InternalItem.getID();
        }

        #endregion Properties
    }
}
