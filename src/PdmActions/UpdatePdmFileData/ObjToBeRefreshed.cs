using System;
using Aras.IOM;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions.UpdatePdmFileData
{
    /// <summary>
    /// Use this class to transport item data. The object will
    /// be used for creating a item collection of objects to 
    /// be refreshed.
    /// </summary>
    class ObjToBeRefreshed
    {
        private Item _Item;
        private string _Type;
        private string _ClassFromCatia;
        private Boolean _CreateNewVersion;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ItemObj"></param>
        /// <param name="Type"></param>
        /// <param name="ClassFromCatia"></param>
        /// <param name="CreateNewVersion"></param>
        public ObjToBeRefreshed(Item ItemObj, string Type, string ClassFromCatia, Boolean CreateNewVersion)
        {
            // Item and type are required; the class value may be null.
            ArasUtil helperArasUtilLocal = new ArasUtil();
            helperArasUtilLocal.CheckForNull(ItemObj, "Parameter ItemObj is null.");
            helperArasUtilLocal.CheckForNull(Type, "Parameter Type is null.");
            _Item = ItemObj;
            _Type = Type;
            _ClassFromCatia = ClassFromCatia;
            _CreateNewVersion = CreateNewVersion;
        }

        /// <summary>
        /// Object to be refreshed
        /// </summary>
        public Item ItemToBeRefreshed
        {
            get { return _Item; }
            set { _Item = value; }
        }

        /// <summary>
        /// Type of the objec to be refreshed
        /// </summary>
        public string Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        /// <summary>
        /// Class value from catia
        /// </summary>
        public string ClassFromCatia
        {
            get { return _ClassFromCatia; }
            set { _ClassFromCatia = value; }
        }

        /// <summary>
        /// Indicates if the object should be revised.
        /// </summary>
        public Boolean CreateNewVersion
        {
            get { return _CreateNewVersion; }
            set { _CreateNewVersion = value; }
        }
    }
}
