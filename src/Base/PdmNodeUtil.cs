/*
 * Splits slash-prefixed class strings into a main class, a subclass and class info, and runs an
 * optional server method that rewrites create-dialog attributes. It also deletes a relation,
 * turning failures into error items. The class split feeds the dialog step, which passes the main
 * class and subclass as the method's Type and Classification. When the method is not run, the
 * caller gets an empty dictionary and a false flag.
 */
using System;
using System.Collections.Generic;
using Aras.IOM;
using PwbArasCommon;

namespace PwbServerAddin.Base
{
    internal class PdmNodeUtil
    {
        //Public methods
        public string GetPdmMainClass(string PdmClass)
        {
            // A string without a leading slash is already the main class, so "Part" returns
            // "Part".
            if (!PdmClass.StartsWith("/")) return PdmClass;
            string MainClass = "";
            string SubClass = "";
            string ClassInfo = "";
            GetPdmClassInformation(PdmClass, ref MainClass, ref SubClass, ref ClassInfo);
            return MainClass;
        }

        public string GetPdmSubClass(string PdmClass)
        {
            // Without a leading slash there is no subclass, so the empty string is returned.
            if (!PdmClass.StartsWith("/")) return "";
            string MainClass = "";
            string SubClass = "";
            string ClassInfo = "";
            GetPdmClassInformation(PdmClass, ref MainClass, ref SubClass, ref ClassInfo);
            return SubClass;
        }

        /// <summary>
        /// Overload for callers that do not need the third segment; the class info is computed and
        /// discarded.
        /// </summary>
        public void GetPdmClassInformation(string PdmClass, ref string PdmMainClass, ref string PdmSubClass)
        {
            string PdmClassInfo = "";
            GetPdmClassInformation(PdmClass, ref PdmMainClass, ref PdmSubClass, ref PdmClassInfo);
        }

        public void GetPdmClassInformation(string PdmClass, ref string PdmMainClass, ref string PdmSubClass, ref string PdmClassInfo)
        {
            if (PdmClass.StartsWith("/"))
            {
                char[] separator = { '/' };
                // Empty entries are dropped, so "//Part//Mech" splits the same as "/Part/Mech",
                // while "/" alone yields no segments and throws.
                string[] strs = PdmClass.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                if (strs.Length == 0)
                {
                    throw new PwbException("PdmNode.GetPdmMainClass -> Illegal class string:'" + PdmClass + "' !");
                }
                PdmMainClass = strs[0];
                // The subclass joins the second and third segments, so "/Part/Mech/Bolt" gives
                // main "Part", subclass "Mech/Bolt" and info "Bolt". Segments after the third are
                // ignored.
                PdmSubClass = strs.Length == 2 ? strs[1] :
                              strs.Length > 2 ? strs[1] + "/" + strs[2] :
                              "";
                PdmClassInfo = strs.Length >= 3 ? strs[2] : "";
            }
            else
            {
                PdmMainClass = PdmClass;
                PdmSubClass = "";
                PdmClassInfo = "";
            }
        }

        /// <summary>
        /// Preprocess the dialog dictionary given. If any dialog attributes are provided, call the call back action his[/her] version of these attributes
        /// </summary>
        /// <param name="PdmSessionInfoObj">The pdm session info obj.</param>
        /// <param name="InnovatorObj">The Innovator obj.</param>
        /// <param name="PdmClass">The pdm class.</param>
        /// <param name="PartDialogAttributes">The part dialog attributes.</param>
        /// <param name="CadDocDialogAttributes">The CAD document dialog attributes.</param>
        /// <param name="Attributes">The new version of the attributes</param>
        /// <param name="CalledCustomMethod">if set to <c>true</c> [called custom method].</param>
        public void PreProcessDialogAttributes(PdmSessionInfo PdmSessionInfoObj, Innovator InnovatorObj,
            string PdmClass, IDictionary<string, string> PartDialogAttributes,
            IDictionary<string, string> CadDocDialogAttributes, out IDictionary<string, string> Attributes,
            out bool CalledCustomMethod)
        {
            // Becomes true only when a method name is configured, at least one dictionary is
            // non-null and the session shows create dialogs during update.
            bool atLeastOneDialogAttributeGiven = false;
            var customMethodName = PdmSessionInfoObj.GetActiveConfigSetting("CustomMethod_PreProcCreDlgAttrs");
            if (customMethodName != null)
            {
                if (PartDialogAttributes != null || CadDocDialogAttributes != null)
                {
                    if (PdmSessionInfoObj.ShowCreateDialogsDuringUpdate())
                    {
                        atLeastOneDialogAttributeGiven = true;
                    }
                }
            }

            string pdmMainClass = "";
            string pdmSubClass = "";
            this.GetPdmClassInformation(PdmClass, ref pdmMainClass, ref pdmSubClass);

            ArasUtil _arasUtilObj = new ArasUtil();
            // Attributes is assigned before the branch, so it is empty rather than null when the
            // method is not run.
            Attributes = new Dictionary<string, string>();
            if (atLeastOneDialogAttributeGiven)
            {
                // The configured name is the item action. Each non-null dictionary is converted to
                // an item and attached as a nested property, under PartDialogAttrs or
                // CadDocDialogAttrs.
                Item customMethod = InnovatorObj.newItem("Method", customMethodName);
                customMethod.setProperty("Type", pdmMainClass);
                customMethod.setProperty("Classification", pdmSubClass);
                if (PartDialogAttributes != null)
                {
                    Item partAttributesItem = _arasUtilObj.DialogAttrsDictionaryToItem(
                        InnovatorObj, PartDialogAttributes);
                    customMethod.setPropertyItem("PartDialogAttrs", partAttributesItem);
                }
                if (CadDocDialogAttributes != null)
                {
                    Item cadDocAttributesItem = _arasUtilObj.DialogAttrsDictionaryToItem(InnovatorObj, CadDocDialogAttributes);
                    customMethod.setPropertyItem("CadDocDialogAttrs", cadDocAttributesItem);
                }
                Item serverResult = customMethod.apply();
                _arasUtilObj.CheckItem(serverResult);

                // The returned dictionary comes entirely from the method's result, replacing the
                // input dictionaries rather than merging with them.
                Attributes = _arasUtilObj.DialogAttrsItemToDictionary(serverResult);
                CalledCustomMethod = true;
            }
            else
            {
                CalledCustomMethod = false;
            }
        }


        /// <summary>
        /// Deletes the item
        /// </summary>
        /// <param name="InnovatorObj">The innovator obj.</param>
        /// <param name="PdmRel">The PDM rel.</param>
        /// <returns></returns>
        public Item DeleteItem(Innovator InnovatorObj, PdmRelation PdmRel)
        {
            // Failures are returned as items instead of thrown. A PwbException's own error item is
            // preferred, then an error built from its message; any other exception becomes an
            // error holding its message.
            try
            {
                return PdmRel.Delete();
            }
            catch (PwbException pwbe)
            {
                var errorItem = pwbe.ErrorItem;
                if (errorItem != null)
                {
                    return errorItem;
                }
                return InnovatorObj.newError(pwbe.Message);
            }
            catch (Exception e)
            {
                return InnovatorObj.newError(e.Message);
            }
        }
    } //end of class PdmNodeUtil
} //end of namespace
