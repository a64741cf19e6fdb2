/*
 * Runs one-level expansions of a PDM object through PdmTree and reshapes the results, and compares
 * the child relations of two states of an object to mark relations that supersede earlier ones.
 * The two output-parameter ExpandSingleLevel overloads call the collection overload. That overload
 * builds a fresh tree, expands it once, and returns its relations, or null on failure; the
 * wrappers turn the result into a dictionary keyed by target name or a list of targets.
 * GetChildRelations expands one tree twice, first along the BOM relation and then along the
 * part-to-CAD relation. Both GetSupersededRelations overloads match its output by target id
 * against an earlier state and set PwbSupersedes on the relations that differ.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Aras.IOM;
using PwbArasCommon;


namespace PwbServerAddin.Base
{
   /// <summary>
   /// Code For Single Level Expand
   /// </summary>
   class PdmTreeUtil
   {
      /// <summary>
      /// expand the object with respect to thr relation and the left to right direction of the relation
      /// </summary>
      /// <param name="InnovatorObj"></param>
      /// <param name="PdmSessionInfoObj"></param>
      /// <param name="ResponseXmlDoc"></param>
      /// <param name="Log"></param>
      /// <param name="SourcePdmObj"></param>
      /// <param name="RelationType"></param>
      /// <param name="LeftToRight"></param>
      /// <param name="ExpandedRelations"></param>
      public void ExpandSingleLevel(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, XmlDocument ResponseXmlDoc, TempFileWriter Log,
      PdmObject SourcePdmObj, string RelationType, bool LeftToRight,
      out IDictionary<string, PdmRelation> ExpandedRelations)
      {
         // The out dictionary is created before the expansion, so a failed expansion, which makes
         // the collection overload return null, leaves the caller with an empty dictionary rather
         // than a null one.
         ExpandedRelations = new Dictionary<string, PdmRelation>();

         ICollection<PdmRelation> Relations = ExpandSingleLevel(InnovatorObj, PdmSessionInfoObj, ResponseXmlDoc, Log, SourcePdmObj, RelationType, LeftToRight);
         if (Relations == null)
         {
            return;
         }

         foreach (PdmRelation rel in Relations)
         {
            PdmObject TargetObj = rel.GetTargetPdmObject();
            string TargetName = TargetObj.GetIdentifyingName();
            // Target names must be unique within one expansion: a second relation to the same
            // identifying name throws PwbException and ends the loop.
            if (ExpandedRelations.ContainsKey(TargetName))
            {
               throw (new PwbException("PdmTree.ExpandSingleLevel -> target object name '" + TargetName + "' already exists in dictionary -> error !"));
            }
            ExpandedRelations.Add(TargetName, rel);
         }
      }

      /// <summary>
      /// expand the object with respect to thr relation and the left to right direction of the relation
      /// </summary>
      /// <param name="InnovatorObj"></param>
      /// <param name="PdmSessionInfoObj"></param>
      /// <param name="ResponseXmlDoc"></param>
      /// <param name="Log"></param>
      /// <param name="SourcePdmObj"></param>
      /// <param name="RelationType"></param>
      /// <param name="LeftToRight"></param>
      /// <param name="ExpandedObjects"></param>
      public void ExpandSingleLevel(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, XmlDocument ResponseXmlDoc, TempFileWriter Log,
      PdmObject SourcePdmObj, string RelationType, bool LeftToRight,
      out List<PdmObject> ExpandedObjects)
      {
         // As in the dictionary overload, the list exists before the expansion, so a failed
         // expansion yields an empty list.
         ExpandedObjects = new List<PdmObject>();

         ICollection<PdmRelation> Relations = ExpandSingleLevel(InnovatorObj, PdmSessionInfoObj, ResponseXmlDoc, Log, SourcePdmObj, RelationType, LeftToRight);
         if (Relations == null)
         {
            return;
         }

         // Targets are added without any uniqueness check, so two relations to the same target
         // give two entries, in the order GetRelations returns them.
         foreach (PdmRelation rel in Relations)
         {
            PdmObject TargetObj = rel.GetTargetPdmObject();
            ExpandedObjects.Add(TargetObj);
         }
      }



      /// <summary>
      ///          Single level expand without extension
      /// </summary>
      public ICollection<PdmRelation> ExpandSingleLevel(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, XmlDocument ResponseXmlDoc, TempFileWriter Log,
      PdmObject SourcePdmObj, string RelationType, bool LeftToRight)
      {

         // Each call builds its own tree on the source object, so relations from an earlier
         // expansion are not carried into this result.
         PdmTree SimpleExpansionTree = new PdmTree(InnovatorObj, PdmSessionInfoObj, SourcePdmObj, ref ResponseXmlDoc, ref Log);
         // The flag is switched off before Expand runs, so it is in effect for this expansion.
         SimpleExpansionTree.AddResultMessages = false;
         string RelatedObjectType = "";

         // The desired target type is always the session's BOM object type, whatever RelationType
         // is passed. RelatedObjectType is filled by reference but not read afterwards.
         bool result = SimpleExpansionTree.Expand(RelationType, LeftToRight, PdmSessionInfoObj.GetArasBomObjectType(), ref RelatedObjectType);
         if (result)
         {
            // The relations are returned only when Expand reports success; null signals failure,
            // and both wrapper overloads above map null to an empty result.
            return SimpleExpansionTree.GetRelations();
         }
         else
         {
            return null;
         }
      }

      /// <param name="ExpandTree"></param>
      /// <param name="PdmSessionInfoObj"></param>
      /// <returns></returns>
      protected ICollection<PdmRelation> GetBomExpandTargets(PdmTree ExpandTree, PdmSessionInfo PdmSessionInfoObj)
      {
         // Expands the given tree along the session's BOM relation, left to right, limited to the
         // BOM object type. The boolean from Expand is ignored, so a failed expansion still
         // returns whatever GetRelations yields.
         ExpandTree.AddResultMessages = false;
         string RelatedObjectType = "";
         string RelationType = PdmSessionInfoObj.GetArasBomRelationType();
         bool LeftToRight = true;
         string DesiredTargetObjectType = PdmSessionInfoObj.GetArasBomObjectType();
         ExpandTree.Expand(RelationType, LeftToRight, DesiredTargetObjectType, ref RelatedObjectType);
         return ExpandTree.GetRelations();
      }

      /// <param name="ExpandTree"></param>
      /// <param name="PdmSessionInfoObj"></param>
      /// <returns></returns>
      public ICollection<PdmRelation> GetCadDocExpandTargets(PdmTree ExpandTree, PdmSessionInfo PdmSessionInfoObj)
      {
         // Same steps as the BOM expansion, but along the part-to-CAD relation with an empty
         // desired target type; here too the Expand result is not checked.
         ExpandTree.AddResultMessages = false;
         string RelatedObjectType = "";
         string RelationType = PdmSessionInfoObj.GetPartToCadDocRelation();
         bool LeftToRight = true;
         string DesiredTargetObjectType = ""; // dynamic -> could be 3dCAD or CATPart
         ExpandTree.Expand(RelationType, LeftToRight, DesiredTargetObjectType, ref RelatedObjectType);
         return ExpandTree.GetRelations();
      }

      /// <param name="PdmTreeObj"></param>
      /// <param name="PdmSessionInfoObj"></param>
      /// <returns></returns>
      public ICollection<PdmRelation> GetChildRelations(PdmTree PdmTreeObj, PdmSessionInfo PdmSessionInfoObj)
      {
         // The output holds all BOM relations first, followed by all CAD-document relations.
         ICollection<PdmRelation> ExpandedChildren = new List<PdmRelation>();

         // BOM-Targets
         ICollection<PdmRelation> BomExpandTargets = GetBomExpandTargets(PdmTreeObj, PdmSessionInfoObj);
         // The BOM result is taken before the tree is cleared and reused for the CAD-document
         // expansion; both expansions run on the same PdmTree object.
         PdmTreeObj.Clear();
         ICollection<PdmRelation> CadDocExpandTargets = GetCadDocExpandTargets(PdmTreeObj, PdmSessionInfoObj);

         // concatenate
         foreach (PdmRelation RelationObj in BomExpandTargets)
         {
            ExpandedChildren.Add(RelationObj);
         }
         foreach (PdmRelation RelationObj in CadDocExpandTargets)
         {
            ExpandedChildren.Add(RelationObj);
         }
         return ExpandedChildren;
      }


      /// <param name="OriginalObj"></param>
      /// <param name="CurrentObj"></param>
      /// <returns></returns>
      public ICollection<PdmRelation> GetSupersededRelations(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
      ref XmlDocument ResponseXmlDoc, ref TempFileWriter Log,
      PdmObject OriginalObj, PdmObject CurrentObj)
      {
         ICollection<PdmRelation> SuperseededRelations = new List<PdmRelation>();

         // Both states go through GetChildRelations, so BOM and CAD-document relations are
         // compared together in one pass.
         PdmTree TreeOriginal = new PdmTree(InnovatorObj, PdmSessionInfoObj, OriginalObj, ref ResponseXmlDoc, ref Log);
         ICollection<PdmRelation> OriginalRelations = GetChildRelations(TreeOriginal, PdmSessionInfoObj);
         
         PdmTree TreeCurrent = new PdmTree(InnovatorObj, PdmSessionInfoObj, CurrentObj, ref ResponseXmlDoc, ref Log);
         ICollection<PdmRelation> CurrentRelations = GetChildRelations(TreeCurrent, PdmSessionInfoObj);

         // create a dictionary with the ids of the former target objects as key and relation as value
         IDictionary<string, PdmRelation> OriginalDict = new Dictionary<string, PdmRelation>();
         // Keys are target item ids; two original relations to the same target make Dictionary.Add
         // throw ArgumentException.
         foreach (PdmRelation Rel in OriginalRelations)
         {
            OriginalDict.Add(Rel.GetTargetPdmObject().InternalItem.getID(), Rel);
         }

         foreach (PdmRelation RelationCurrent in CurrentRelations)
         {
            // Every current relation is locked before matching, including relations that end up
            // superseding nothing.
            RelationCurrent.BasicLock();
            string CurrentTargetObdId = RelationCurrent.GetTargetPdmObject().InternalItem.getID();
            // Worked example: original relation R1 and current relation R2 both point at target T,
            // so R2.PwbSupersedes becomes R1's id and R2 is returned. If the current relation is
            // still R1, the ids match and nothing is recorded. Targets present on only one side
            // are skipped.
            if (OriginalDict.ContainsKey(CurrentTargetObdId))
            {
               string CurrentRelObid = RelationCurrent.InternalItem.getID();
               string OrigRelObid = OriginalDict[CurrentTargetObdId].InternalItem.getID();
               if (OrigRelObid != CurrentRelObid)
               {
                  RelationCurrent.PwbSupersedes = OrigRelObid;
                  SuperseededRelations.Add(RelationCurrent);
               }
            }
         }
         return SuperseededRelations;
      }


      /// <param name="ExistingObject"></param>
      /// <param name="CurrentObj"></param>
      /// <returns></returns>
      public ICollection<PdmRelation> GetSupersededRelations(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
      ref XmlDocument ResponseXmlDoc, ref TempFileWriter Log,
      ObjectInputData ExistingObject, PdmObject CurrentObj)
      {
         ICollection<PdmRelation> SuperseededRelations = new List<PdmRelation>();

         // Only the current object is expanded here; the earlier state comes from ExistingObject,
         // which is queried by each current target's id.
         PdmTree TreeCurrent = new PdmTree(InnovatorObj, PdmSessionInfoObj, CurrentObj, ref ResponseXmlDoc, ref Log);
         ICollection<PdmRelation> CurrentRelations = GetChildRelations(TreeCurrent, PdmSessionInfoObj);

         foreach (PdmRelation RelationCurrent in CurrentRelations)
         {
            RelationCurrent.BasicLock();
            string CurrentTargetObdId = RelationCurrent.GetTargetPdmObject().InternalItem.getID();
            RelationInputData RelationData = ExistingObject.GetRightRelationByChildId(CurrentTargetObdId);
            // A null lookup means the target had no earlier relation, so the current relation
            // stays unmarked but has still been locked.
            if (RelationData != null)
            {
               string CurrentRelObid = RelationCurrent.InternalItem.getID();
               string OrigRelObid = RelationData.Obid;
               if (OrigRelObid != CurrentRelObid)
               {
                  RelationCurrent.PwbSupersedes = OrigRelObid;
                  SuperseededRelations.Add(RelationCurrent);
               }
            }
         }
         return SuperseededRelations;
      }



   }
}
