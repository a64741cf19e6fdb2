/*
 * Holds one attribute update: its name, value, direction, reference type and the PDM type derived
 * from that reference type.
 */
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions.UpdatePdmFileData
{
    class UpdateObject
    {
        private string AttributeName;
        private string AttributeValue;
        private string UpdateDirection;
        private string RefType;
        private string PdmType;

        /// <summary>
        /// Name, Direction and ReferencedType are passed to CheckForNull, but Value may be null.
        /// ReferencedType "Part" sets PdmType to "Part", "File" sets it to CatiaFileType, and any
        /// other value leaves PdmType null.
        /// </summary>
        public UpdateObject(string Name, string Value, string Direction, string ReferencedType, string CatiaFileType)
        {
            ArasUtil arasUtil = new ArasUtil();
            arasUtil.CheckForNull(Name, "Parameter Name is null.");
            arasUtil.CheckForNull(Direction, "Parameter Direction is null.");
            arasUtil.CheckForNull(ReferencedType, "Parameter ReferencedType is null.");

            AttributeName = Name;
            AttributeValue = Value;
            UpdateDirection = Direction;
            RefType = ReferencedType;

            if (RefType == "Part")
            {
                PdmType = "Part";
            }
            if (RefType == "File")
            {
                PdmType = CatiaFileType;
            }
        }
        /// <summary>
        /// Name-only form: value, direction and reference type are empty strings, and PdmType stays
        /// null.
        /// </summary>
        public UpdateObject(string Name)
        {
            ArasUtil arasUtil = new ArasUtil();
            arasUtil.CheckForNull(Name, "Parameter Name is null.");

            AttributeName = Name;
            AttributeValue = "";
            UpdateDirection = "";
            RefType = "";
        }

        public string GetName()
        {
            return AttributeName;
        }
        public string GetDirection()
        {
            return UpdateDirection;
        }
        public string GetValue()
        {
            return AttributeValue;
        }
        public string GetReferencedType()
        {
            return RefType;
        }
        public string GetPdmType()
        {
            return PdmType;
        }
    }
}
