/*
 * Promotes Part and CAD objects listed in the request one lifecycle step, using a session map from
 * current state to target state. Each o element supplies an OBID and a class. Objects of other
 * main classes get neither a message nor a response entry. An object whose state is not a key of
 * the map is reported and skipped. After a promotion, each changed object name gets a message and
 * each changed item's XML is appended to the response element; the shared response document is
 * returned.
 */
namespace PwbServerAddin.PdmActions
{
   using System;
   using System.Collections.Generic;
   using System.Xml;

   using P = PwbServerAddin.Base;
   using A = PwbServerAddin.Base.ArasUtil;
   using PA = PwbArasCommon;

   using Aras.IOM;

   // called by Object[CAD].ITEM-PromoteItem
   class Promote : PdmAction
   {
      public Promote(Innovator InnovatorObj, XmlElement RequestFunctionElement, P.PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref PA.TempFileWriter Log)
         : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log) { }

      public override XmlDocument PerformAction()
      {
         _Log.WriteLine("Promote.PerformAction");
			
			Dictionary<string, string> lifecycleStates;
			// Keys are the states an object can be promoted from. Each value is the target state,
			// and it is used only in the user message, since Promote itself is called without a
			// target.
			_PdmSessionInfoObj.GetLifecycleStatesForPromote(out lifecycleStates);
			
         XmlNodeList objectNodes = _RequestFunctionElement.SelectNodes("o");

			foreach (XmlNode objectNode in objectNodes)
			{
			   string objectId = _XmlUtilObj.GetNodeValueByXPath(objectNode, "a[@name=\"OBID\"]");
			   _Log.WriteLine("Promote.PerformAction : OBID = [" + objectId + "]");
			   
			   string db_class = _XmlUtilObj.GetNodeValueByXPath(objectNode, "a[@name=\"Class\"]");
			   db_class = _PdmNodeUtilObj.GetPdmMainClass(db_class);
			   _Log.WriteLine("Promote.PerformAction : PdmClass = [" + db_class + "]");
			   
			   string pdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(db_class);
			   
			   // Only Part and CAD pass. The lookup below uses the mapped main class as the Aras
			   // item type.
			   bool handleClass = pdmMainClass == "Part" || pdmMainClass == "CAD";

			   if (handleClass)
			   {
				   try
				   {   
					   Item anItem = _Innovator.getItemById( /*type*/ db_class, /*id*/ objectId);
					   _ArasUtilObj.CheckItem(anItem, "Object of type " + db_class + " does not exist.");
					   P.PdmObject aPdmObj = new P.PdmObject(_Innovator, _PdmSessionInfoObj, ref anItem, ref _ResponseXmlDoc, ref _Log);
					   
						string identifyingName = aPdmObj.GetIdentifyingName(true);
						string state = aPdmObj.GetPdmAttrVal("state");
						
						// Example: with a map of A to B, an object in state B is not a key. It
						// gets a message, and the loop moves on to the next o element without
						// touching the object.
						if (lifecycleStates.ContainsKey(state) == false)
						{
							_Log.WriteLine("Promote.PerformAction -> can not promote object '" + identifyingName + "' (lifecycle state is '" + state + "')");
							AddMessageToUser(identifyingName + " can not be promoted from life cycle state '" + state + "'");
							continue;
						}
						
						string targetState = lifecycleStates[state];
						
						// With one object, a failure is not caught here: a PwbException reaches
						// the outer handler as an error, and any other exception leaves
						// PerformAction. With several objects, any exception becomes a warning for
						// that object alone, so the others are still promoted.
						if (objectNodes.Count == 1)
                  {
                     Item aNewItem = aPdmObj.Promote();
                     _ArasUtilObj.CheckItem(aNewItem);
                  }
                  else
                  {
                     try
                     {
                        Item anotherNewItem = aPdmObj.Promote();
                        _ArasUtilObj.CheckItem(anotherNewItem);
                     }
                     catch (Exception e)
                     {
                        AddMessageToUser("Could not promote " + identifyingName + " : " + e.Message, P.MessageType.Warning);
                        continue;
                     }
                  }
                  
                  // The names are read after Promote returns. Each one gets a message with the
                  // same from and to states as the object that was promoted.
                  foreach (string changedItemName in aPdmObj.ListOfChangedObjNames)
                  {
                     AddMessageToUser("Promoted  " + changedItemName + " from life cycle state '" + state + "' to life cycle state '" + targetState + "'.");
                  }

                  // Anyway all generations are newly added when the object is returned to the client
                  // the client cannot remove generations but replace them by the newer generations
                  // basically the objects are expected to be returned in ascending generation order
                  // so that all older gerations are already replaced after the newer generations
                  foreach (P.PdmObject po in aPdmObj.ListOfChangedItems)
                  {
                     _ResponseFunctionXmlElement.AppendChild(po.GetXmlElement());
                  }
               } 
               catch (PA.PwbException e)
               {
                  // When the exception carries an error item, the server's error is reported.
                  // Otherwise only the exception text reaches the user. Either way the loop
                  // continues with the next object.
                  Item errItem = e.ErrorItem;
                  if (errItem != null)
                  {
                     AddErrorMessageToUser(errItem);
                  }
                  else
                  {
                     AddMessageToUser(e.Message, P.MessageType.Error);
                  }
               }
            }
         }
         return _ResponseXmlDoc;
      }
   }
}
