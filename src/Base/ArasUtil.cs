using System;
using System.Collections.Generic;
using System.Text;
using Aras.IOM;
using System.Xml; 
using System.Linq;
using System.Runtime.InteropServices;
using PwbArasCommon;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// Collection of function to operate with Aras Innovator.
    /// </summary>
    /// <remarks> 
    /// This collection may be extended by functions required to work with CATIA.
    /// Using this class should simplify further porting to other installations.
    /// </remarks>
    public class ArasUtil
    {
        /// <summary>
        /// Versioning behaviour of the parent item when its relations are changed.
        /// </summary>
        public enum Versioning : int
        {
            Ignore = -1,
            False = 0,
            True = 1,
        }

        //-------------------------------------------------------
        #region Data Conversion.
        //-------------------------------------------------------

        /// <summary>
        /// Convenience method to easily convert one of these:
        ///   IDictionary<string, string> 
        ///   Dictionary<string, string>
        /// To this:
        ///   Item Type type="AttributeCollection"
        /// </summary> 
        public Item DialogAttrsDictionaryToItem(Innovator InnovatorObj, IDictionary<string, string> DialogAttrs)
        {
            Item DialogAttrsItem = InnovatorObj.newItem();
            // A later setProperty with the same name overwrites the earlier value; a null
            // dictionary throws here.
            foreach (KeyValuePair<string, string> Attribute in DialogAttrs)
            {
                string Name = Attribute.Key;
                string Value = Attribute.Value;
                DialogAttrsItem.setProperty(Name, Value);
            }
            return DialogAttrsItem;
        }

        /// <summary>
        /// Convenience method to easily convert one of these:
        ///   Item Type type="AttributeCollection"
        /// To this:
        ///   Dictionary<string, string>
        /// </summary>
        public IDictionary<string, string> DialogAttrsItemToDictionary(Item DialogItemObj)
        {
            var AttributeList = new List<string>();

            var ItemNode = DialogItemObj.node;
            if (ItemNode != null)
            {
                XmlNodeList AttributeNodes = ItemNode.ChildNodes;
                // Only element children are expected; the foreach cast throws on text or comment
                // nodes directly under the item.
                foreach (XmlElement AttributeNode in AttributeNodes)
                {
                    string Name = AttributeNode.Name;
                    AttributeList.Add(Name);
                }
            }

            {
                IDictionary<string, string> DialogAttrs = new Dictionary<string, string>();
                foreach (string Name in AttributeList)
                {
                    string Value = DialogItemObj.getProperty(Name);
                    // Add throws on a duplicate name, so a property that appears twice under the
                    // item fails the conversion.
                    DialogAttrs.Add(Name, Value);
                }
                return DialogAttrs;
            }
        }

        #endregion Data Conversion.

        #region Architecture

        /// <summary>
        /// Verify whether library can be modified by the user.
        /// Only ProductEditor can change libraries which are managed in PLM.
        /// </summary> 
        public bool CanChangeLibFlag(Innovator InnovatorObj, string PwbLibAdminName)
        {
            if (PwbLibAdminName == null)
                return false;

            //retrieve all the children of this library
            Item ChildsOfLibIDAdmin = InnovatorObj.applyMethod("PwbApplySQL", "<SQL>Select * From PwbMPSE_ChildsOfIdentity('" + EscapeSqlLiteral(PwbLibAdminName) + "');</SQL>");

            bool canChangeLib = false;

            // A failed or empty query denies editing, so any error counts as "no permission" and
            // is never raised as an exception.
            if (ChildsOfLibIDAdmin == null || ChildsOfLibIDAdmin.isError())
            {
                return false;
            }

            // The user is fetched together with the Alias relationship, and only related_id is
            // selected, so the user's identity comes back inside the same result.
            Item user = InnovatorObj.applyAML("<AML><Item type='User' action='get' id='" + InnovatorObj.getUserID() + "'><Relationships><Item type='Alias' select='related_id'/></Relationships></Item></AML>");

            if (user == null || user.isError())
            {
                return false;
            }
            Item identity = user.getItemsByXPath("//Item[@type='Identity']");
            if (identity == null || identity.isError() || identity.getItemCount() <= 0)
            {
                //should not pass through here, all the users have identity as it is added by the core itself
                return false;
            }  

            //find the user's identity among the children of the library identity
            Item IDAdmin = ChildsOfLibIDAdmin.getItemsByXPath("//Item[id='" + identity.getID() + "']");
            if (IDAdmin.getItemCount() > 0)
            {
                canChangeLib = true;
            }

            return canChangeLib;
        }
        #endregion

        #region Versions
        /// <summary>
        /// Retrieves generation information of a Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="ItemType">Type of the requested Item</param>
        /// <param name="ItemId">Id of the requested Item</param>
        /// <param name="OriginalGeneration">OUT: Generation number of the requested Item</param>
        /// <param name="NewestGeneration">OUT: Generation number of the newest generation of the Item</param>
        /// <returns>Newest generation of the Item</returns>
        public Item GetItemGenerationInfo(Innovator InnovatorObj, string ItemType, string ItemId, ref string OriginalGeneration, ref string NewestGeneration)
        {
            Item RequestedItem = InnovatorObj.getItemById(ItemType, ItemId);
            CheckItem(RequestedItem, "Object of type " + ItemType + " does not exist.");

            return GetItemGenerationInfo(InnovatorObj, RequestedItem, ref OriginalGeneration, ref NewestGeneration);
        }

        /// <summary>
        /// Retrieves generation information of a Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="OriginalItem">Requested Item</param>
        /// <param name="OriginalGeneration">OUT: Generation number of the requested Item</param>
        /// <param name="NewestGeneration">OUT: Generation number of the newest generation of the Item</param>
        /// <returns>Newest generation of the Item</returns>
        public Item GetItemGenerationInfo(Innovator InnovatorObj, Item OriginalItem, ref string OriginalGeneration, ref string NewestGeneration)
        {
            OriginalGeneration = OriginalItem.getProperty("generation");

            Item LatestItem = GetNewestGenerationOfItem (InnovatorObj, OriginalItem);
            
            NewestGeneration = LatestItem.getProperty("generation");

            return LatestItem;
        }

        /// <summary>
        /// Get the newest generation of the configurable item 
        /// </summary>
        /// <param name="InnovatorObj">Innovator item</param>
        /// <param name="ItemWithOldGeneration">Current generation of the configurable item</param>
        /// <returns>Item is the latest generetation of the configurable item</returns> 
        public Item GetNewestGenerationOfItem(Innovator InnovatorObj, Item ItemWithOldGeneration)
        {
            Item ItemWithNewestGeneration = InnovatorObj.newItem(ItemWithOldGeneration.getType(), "get");
            ItemWithNewestGeneration.setProperty("config_id", ItemWithOldGeneration.getProperty("config_id"));
            // Without a generation filter the get can return several items; callers read
            // getProperty from the result, which reads the first item.
            Item QueryResult = ItemWithNewestGeneration.apply();

            if (QueryResult == null || QueryResult.isError())
            {
                // If the lookup fails, the item passed in is returned, so callers always get an
                // item and can end up with equal original and newest generations.
                return ItemWithOldGeneration;
            }
            return QueryResult; 
        }
        #endregion Versions

        #region Access Methods
        //-------------------------------------------------------
        #region Access Methods.
        //-------------------------------------------------------

        /// <summary>
        /// ByID:Verify whether an item exists in the databae.
        /// </summary>
        public bool ItemExists(Innovator InnovatorObj,
            string PdmClass, string IdString)
        {
            Item RequestedItem = InnovatorObj.getItemById(PdmClass, IdString);
     
            return (RequestedItem != null && !RequestedItem.isError());
        }

        /// <summary>
        /// Determines whether a specified Item exists by searching for it by
        /// name type classification id (database id)
        /// </summary>
        /// <param name="InnovatorObj">Innovator Item</param>
        /// <param name="CatiaFileType">Name of the CATIA File type</param>
        /// <param name="PdmClass">Type of the Item to find</param>
        /// <param name="Classification">Classification (path in the system class hierachy)of the Item to find</param>
        /// <param name="Name">Name of the Item</param>
        /// <param name="Id">Database id of the Item</param>
        /// <returns>True - Item exists, False - Item does not exist</returns>
        public bool ExistsByName(Innovator InnovatorObj, string CatiaFileType, string PdmClass,
            string Classification, string Name, string Id)
        {
            Item RequestedItem = InnovatorObj.newItem(PdmClass, "get");
            string AttributeName = "name";

            RequestedItem.setProperty(AttributeName, Name);

            if (Classification != null)
                RequestedItem.setProperty("classification", Classification);

            RequestedItem.setProperty("is_current", "1");

            // With an id given, the query looks for another current item with the same name and
            // excludes that id, so an item does not collide with itself.
            if (Id != null)
            {
                RequestedItem.setProperty("id", Id);
                RequestedItem.setPropertyCondition("id", "ne");
            }

            Item QueryResult = RequestedItem.apply();
            // Error code "0" means "no items found", which is the only result that counts as not
            // existing; any other error falls through and returns true, just as a found item does.
            if (QueryResult.isError() && "0" == QueryResult.getErrorCode())
            {
                return false;
            }
 
            return true;
        }

        #endregion
        #endregion Access Methods

        #region FC Primitives
        //-------------------------------------------------------
        #region FC Primitives.
        //-------------------------------------------------------

        /// <summary>
        /// Creates an Item with set attibutes
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmTypeInfoObj">Grant information</param>
        /// <param name="CatiaFileType">Catia file type</param>
        /// <param name="AuthoringTool">Authoring tool</param>
        /// <param name="PdmClass">Class of the Item</param>
        /// <param name="Attributes">Dictionary of property,value pairs</param>
        /// <returns>Created Item</returns>
        public Item CreateItem(Innovator InnovatorObj, PdmTypeInfo PdmTypeInfoObj, string CatiaFileType,
            string AuthoringTool, string PdmClass, IDictionary<string, string> Attributes)
        {
             // Only items of the CATIA file type get authoring_tool filled in, and a value the
             // caller already supplied is never overwritten.
             if (PdmClass.Equals(CatiaFileType))
             {
                 // Attributes may be null only on this branch; for any other type a null
                 // dictionary throws in the loop below.
                 if (Attributes == null)
                 {
                     Attributes = new Dictionary<string, string>();
                 }

                if (!Attributes.ContainsKey("authoring_tool"))
                 {
                     Attributes.Add("authoring_tool", AuthoringTool);
                 }
             }

            Item CreateItem = InnovatorObj.newItem(PdmClass, "create");
            foreach (KeyValuePair<string, string> Attribute in Attributes)
            {
                Item ErrorItem = null;
                // Each property is checked before it is set; the first rejected one ends the call
                // and returns the error item, and nothing is created.
                if (!PdmTypeInfoObj.CheckProperty(CreateItem, Attribute.Key, Attribute.Value, Attributes, out ErrorItem))
                {
                    return ErrorItem;
                }
                CreateItem.setProperty(Attribute.Key, Attribute.Value);
            }
                Item ResultItem = CreateItem.apply();

                CheckItem(ResultItem, "ArasUtil.CreateItem -> Result !");
                return ResultItem;
        }

        /// <summary>
        /// Update item attributes even with new version/generation and attributes
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="CatiaFileType">Catia type of the file</param>
        /// <param name="Id">Database id</param>
        /// <param name="PdmClass">Class of the Item</param>
        /// <param name="Attributes">Dictionary of property,value pairs</param>
        /// <param name="CreateNewVersion">Create new version (true) or update existing one (false)</param>
        /// <returns>Updated Item</returns>
        public Item UpdateItem(Innovator InnovatorObj, string CatiaFileType,
         string Id, string PdmClass, IDictionary<string, string> Attributes, bool CreateNewVersion)
        {
            Item OriginalItem = InnovatorObj.getItemById(PdmClass, Id);
            CheckItem(OriginalItem, "Object of type " + PdmClass + " does not exist.");

            if (CreateNewVersion)
            {
                // utility function that verifies object is valid
                CheckItem(OriginalItem, "ArasUtil.UpdateItem -> OriginalItem");

                // The item is unlocked and then locked again, so the update runs under a lock held
                // by this session.
                if (OriginalItem.getLockStatus() == 1)
                {
                    UnlockItem(InnovatorObj, PdmClass, Id);
                }

                LockItem(InnovatorObj, PdmClass, Id);
            }


            Item UpdateItem = InnovatorObj.newItem(PdmClass, "update");

            if (!CreateNewVersion)
            {
                // version="0" tells the server to update the current generation in place instead
                // of creating a new one.
                UpdateItem.setAttribute("version", "0");
            }

            UpdateItem.setID(Id);

            foreach (KeyValuePair<string, string> Attribute in Attributes)
            {
                UpdateItem.setProperty(Attribute.Key, Attribute.Value);
            }
            Item ResultItem = UpdateItem.apply();

            CheckItem(ResultItem, "ArasUtil.UpdateItem -> UpdateResultItem");
            return ResultItem;
        }

        /// <summary>
        /// Creates a new version of the Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="TargetItem">Item to revise</param>
        /// <returns>Result Item</returns>
        public Item Revise(Innovator InnovatorObj, Item TargetItem)
        {
            Item ResultItem = TargetItem.apply("version");

            return ResultItem;
        }
        #endregion
        #endregion FC Primitives

        #region Easy Methods
        /// <summary>
        /// Deletes an Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmClass">Type of the Item</param>
        /// <param name="Id">Database id</param>
        /// <returns>Result Item</returns>
        public Item DeleteItem(Innovator InnovatorObj, string PdmClass, string Id)
        {
            return DeleteItem(InnovatorObj, PdmClass, Id, false);
        }

        /// <summary>
        /// Deletes an Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmClass">Type of the Item</param>
        /// <param name="Obid">Database id</param>
        /// <param name="DeleteRelatedFileObject">True - Also deletes related file</param>
        /// <returns>Result Item</returns>
        public Item DeleteItem(Innovator InnovatorObj, string PdmClass, string Obid, bool DeleteRelatedFileObject)
        {
            Item FileObj = null;            
            if (DeleteRelatedFileObject)
            {
                FileObj = GetFileOfCadDoc(InnovatorObj, PdmClass, Obid);
            }

            // The file item is read before the document is deleted, because afterwards its
            // native_file property can no longer be read.
            Item Result = SimpleAction(InnovatorObj, PdmClass, Obid, "delete");

            if (FileObj != null)
            {
                // The file is deleted after its document, which keeps the document from pointing
                // to an item that no longer exists.
                DeleteItem(InnovatorObj, FileObj.getType(), FileObj.getID());
            }
            return Result;
        }
        #endregion Easy Methods

        #region Lifecycle

        /// <summary>
        /// Locks the Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmClass">Type of the Item</param>
        /// <param name="Id">Database id</param>
        /// <returns>Result Item</returns>
        public Item LockItem(Innovator InnovatorObj, string PdmClass, string Id)
        {
            Item ItemToLock = InnovatorObj.getItemById(PdmClass, Id);
            CheckItem(ItemToLock, "Object of type " + PdmClass + " does not exist.");

            return LockItem(InnovatorObj, ItemToLock);
        }

        /// <summary>
        /// Locks the Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="ThisItem">Item to be locked</param>
        /// <returns>Result Item</returns>
        public Item LockItem(Innovator InnovatorObj, Item ThisItem)
        {
            CheckItem(ThisItem, "ArasUtil.LockItem -> ThisItem");

            // check if the object is already locked
            if (ThisItem.getLockStatus() == 1)
            {
                // done
                return ThisItem;
            }
            // check if the object isn't current
            if ("0" == ThisItem.getProperty("is_current"))
            {
                return InnovatorObj.newError(
                    ThisItem.getProperty("keyed_name", ThisItem.getID()) + " can not be locked because it is not current.");
            }
            // try to lock it
            try
            {
                // SimpleAction throws on an error result; the catch hands the failed lock's
                // error item back to the caller.
                return SimpleAction(ThisItem, "lock");
            }
            catch (PwbException Ex)
            {
                return Ex.ErrorItem;
            }          
        }

        /// <summary>
        /// Unlocks the Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmClass">Type of the Item</param>
        /// <param name="Id">Database id</param>
        /// <returns>Result Item</returns>
        public Item UnlockItem(Innovator InnovatorObj, string PdmClass, string Id)
        {
            Item ItemToUnlock = InnovatorObj.getItemById(PdmClass, Id);
            CheckItem(ItemToUnlock, "Object of type " + PdmClass + " does not exist.");

            return UnlockItem(InnovatorObj, ItemToUnlock);
        }

        /// <summary>
        /// Unlocks the Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="ThisItem">Item to be unlocked</param>
        /// <returns>Result Item</returns>
        public Item UnlockItem(Innovator InnovatorObj, Item ThisItem)
        {
            CheckItem(ThisItem, "ArasUtil.UnlockItem -> ThisItem");

            // check if the object is already unlocked
            if (ThisItem.getLockStatus() != 1)
            {
                // done
                return ThisItem;
            }

            try
            {
                // Any failure to unlock is swallowed in the same way, and the original item is
                // returned.
                return SimpleAction(ThisItem, "unlock");
            }
            catch (Exception )
            {
                //ignores the unlock failed
                return ThisItem;
            } 
 
        }
        #endregion Lifecylce

        #region CadDocument

        /// <summary>
        /// Retrieves the native file of the cad document
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmClass">Class of the Item</param>
        /// <param name="Id">Database id</param>
        /// <returns>Result Item</returns>
        public Item GetFileOfCadDoc(Innovator InnovatorObj, string PdmClass, string Id)
        {
            Item CadDocument = InnovatorObj.getItemById(PdmClass, Id);
            CheckItem(CadDocument, "Object of type " + PdmClass + " does not exist.");

            return GetFileOfCadDoc(CadDocument);
        }

        /// <summary>
        /// Retrieves the native file of the cad document
        /// </summary>
        /// <param name="CadDocument">Cad document Item</param>
        /// <returns>Native file of the Cad document</returns>
        public Item GetFileOfCadDoc(Item CadDocument)
        {
            // native_file may be empty; then null or an error item comes back and no get is run on
            // it.
            Item FileObj = CadDocument.getPropertyItem("native_file");
            if ((FileObj != null) && !FileObj.isError())
            {
                FileObj = FileObj.apply("get");
                CheckItem(FileObj);
            }
            return FileObj;
        }

        /// <summary>
        /// Retrieves Thumbnail attachment bindings of the Item
        /// </summary>
        /// <param name="CurrentItem">Bill of Material Item</param>
        /// <returns>Retrieves the related thumbnail link</returns>
        public string GetThumbnailLink(Item CurrentItem)
        {
            string thumbnailLink = CurrentItem.getProperty("thumbnail");
            return thumbnailLink;
        }

        #endregion

        #region Primitives

        /// <summary>
        /// Performs the defined action on the requested Item
        /// </summary>
        /// <param name="RequestItem">Requested Item</param>
        /// <param name="Action">Action to be perfomed</param>
        /// <returns>Result of performed action</returns>
        public Item SimpleAction(Item RequestItem, string Action)
        {
            string LastArg = "ArasUtil.SimpleAction (" + RequestItem.getType() + ")/(" + RequestItem.getID() + ")/(" + Action + ") -> RequestItem";
            CheckItem(RequestItem, LastArg);
            // The result is checked as well as the request, so a server error result becomes a
            // PwbException and is never returned.
            Item Result = RequestItem.apply(Action);
            CheckItem(Result, LastArg);

            return Result;
        }

        /// <summary>
        /// Performs the defined action on the requested Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmClass">Class of the Item</param>
        /// <param name="Id">Database id of the Item</param>
        /// <param name="Action">Action to be perfomed</param>
        /// <returns>Result of performed action</returns>
        public Item SimpleAction(Innovator InnovatorObj, string PdmClass, string Id, string Action)
        {
            Item RequestItem = InnovatorObj.newItem(PdmClass);
            RequestItem.setID(Id);
            return SimpleAction(RequestItem, Action);
        }
        #endregion Primitives

        #region Realtions

        /// <summary>
        /// Deletes the related Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="SourceItem">Left item</param>
        /// <param name="RelationId">Id of the related Item</param>
        /// <param name="RelationType">Class of the Item</param>
        /// <param name="IsNewVersion">Versioning of the left item</param>
        /// <returns>Result Item</returns>
        public Item DeleteRelation(Innovator InnovatorObj, ref Item SourceItem, string RelationId,
            string RelationType, ArasUtil.Versioning IsNewVersion)
        {
            // As in CreateRelation, only Versioning.False sends version="0" to update the parent in
            // place; True and Ignore let the server decide whether a new version is created.
            string AmlTemplate = @"<AML><Item id='{0}' type='{1}' action='update' " + 
                ((IsNewVersion == ArasUtil.Versioning.False) ? "version='0'" : "")
                + @" ><Relationships><Item id='{2}' type='{3}' action='delete' /></Relationships></Item></AML>";

             string AmlToExecute = string.Format(AmlTemplate, SourceItem.getID(), SourceItem.getType(), RelationId, RelationType);
             
            Item ResultItem = InnovatorObj.applyAML(AmlToExecute);
            CheckItem(ResultItem);
            // The caller's reference is replaced with the server's result, because the update may
            // return a different item.
            SourceItem = ResultItem;
            return ResultItem;
        }

        /// <summary>
        /// Creates a related Item with a relationship among connected nodes
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="LeftItem">Left item</param>
        /// <param name="RightItem">Right item</param>
        /// <param name="PdmClass">Class of the Item</param>
        /// <param name="Attributes">Dictionary of property,value pairs</param>
        /// <param name="IsNewVersion">True - Create new version (of parent with 'Create'),
        /// 'ignore' - Creates new version of parent, False - Update of existing version of parent</param>
        /// <remarks>Created relation is attached to the item on the left side</remarks>
        /// <returns>Result Item</returns>
        public Item CreateRelation(Innovator InnovatorObj, ref Item LeftItem,
            Item RightItem, string PdmClass, IDictionary<string, string> Attributes,
            ArasUtil.Versioning IsNewVersion)
        {
            // Locking and then unlocking the parent before the update makes the parent available
            // to be versioned by the update below.
            if (IsNewVersion == ArasUtil.Versioning.True)
            {
                LockItem(InnovatorObj, LeftItem);
                UnlockItem(InnovatorObj, LeftItem);
            }

            Item parent = InnovatorObj.newItem(LeftItem.getType(), "update");
            parent.setID(LeftItem.getID());

            Item RelationToCreate = InnovatorObj.newItem(PdmClass, "add");
            RelationToCreate.setProperty("source_id", LeftItem.getID());
            if (RightItem != null)
                RelationToCreate.setProperty("related_id", RightItem.getID());

            if (Attributes != null)
            {
                foreach (KeyValuePair<string, string> Attribute in Attributes)
                {
                    RelationToCreate.setProperty(Attribute.Key, Attribute.Value);
                }
            }

            // Only False forces an update in place; True and Ignore let the server decide whether
            // a new version of the parent is created.
            if (IsNewVersion == ArasUtil.Versioning.False)
            {
                parent.setAttribute("version", "0");
            }

            parent.addRelationship(RelationToCreate);
            Item ResultParent = parent.apply();
            CheckItem(ResultParent, "ArasUtil.CreateRelation -> ResultItem");
            // The parent may come back as a new generation with a new id, so the caller's
            // reference is replaced before the relation is read.
            LeftItem = ResultParent;

            // RelationToCreate still holds its "add" properties, so applying "get" looks up the
            // created relation by source_id, related_id and the attributes; source_id is the
            // parent as returned, which holds the relation also when it is a new generation.
            RelationToCreate.setProperty("source_id", LeftItem.getID());
            Item ResultRelationship = RelationToCreate.apply("get");
            CheckItem(ResultRelationship, "ArasUtil.CreateRelation -> ResultRelItem");
            return ResultRelationship;
        }

        /// <summary>
        /// Gets the related Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="LeftId">Left item</param>
        /// <param name="RightId">Right item</param>
        /// <param name="PdmClass">Class of the Item</param>
        /// <param name="InstanceNameAttrName">Name of the property of the InstanceNameAttrValue value</param>
        /// <param name="InstanceNameAttrValue">Property value</param>
        /// <returns>Result Item</returns>
        /// <remarks>Requested Item is attached to the item on the left side</remarks>
        public Item GetRelations(Innovator InnovatorObj, string LeftId,
            string RightId, string PdmClass, string InstanceNameAttrName, string InstanceNameAttrValue)
        {       
            IDictionary<string, string> attrs = new Dictionary<string, string>();
            attrs.Add(InstanceNameAttrName, InstanceNameAttrValue);


           return GetRelations(InnovatorObj, LeftId, RightId, PdmClass, attrs);
        }

        /// <summary>
        /// Gets the related Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="LeftId">Left item</param>
        /// <param name="RightId">Right item</param>
        /// <param name="PdmClass">Class of the Item</param>
        /// <param name="Attributes">Dictionary of property,value pairs</param>
        /// <returns>Result Item</returns>
        /// <remarks>Requested Item is attached to the item on the left side</remarks>
        public Item GetRelations(Innovator InnovatorObj, string LeftId,
            string RightId, string PdmClass, IDictionary<string, string> Attributes)
        {
            Item RequestItem = InnovatorObj.newItem(PdmClass, "get");
            RequestItem.setProperty("source_id", LeftId);
            if (RightId != null)
                RequestItem.setProperty("related_id", RightId);

            foreach (KeyValuePair<string, string> Attribute in Attributes)
            {
                RequestItem.setProperty(Attribute.Key, Attribute.Value);
            }

            Item ResultItem = RequestItem.apply();
            // "No items found" gives null instead of an exception; other errors are thrown by
            // CheckItem.
            if (ResultItem.isError() && ResultItem.getErrorCode() == "0")
            {
                return null;
            }
            CheckItem(ResultItem);

            return ResultItem;
        }

        /// <summary>
        /// Gets the related Item
        /// </summary>
        /// <param name="innovator">Innovator instance</param>
        /// <param name="left">Left item</param>
        /// <param name="right">Right item</param>
        /// <param name="pdmClass">Class of the Item</param>
        /// <returns>Result Item</returns>
        /// <remarks>Requested Item is attached to the item on the left side</remarks>
        public Item GetRelations(Innovator innovator, Item left, Item right, string pdmClass)
        {
            Item requestItem = innovator.newItem(pdmClass, "get");
            requestItem.setProperty("source_id", left.getID());

            if (right != null)
                requestItem.setProperty("related_id", right.getID());

            Item resultItem = requestItem.apply();
            // Unlike the overload above, errors other than "no items found" are returned to the
            // caller and not thrown.
            if (resultItem.isError() && resultItem.getErrorCode() == "0")
            {
                return null;
            }

            return resultItem;
        }
        #endregion Realtions

        #region Variables

        /// <summary>
        /// Counts the related Items with defined relationship
        /// </summary>
        /// <param name="parent">Left item</param>
        /// <param name="relationshipType">Type of the related Item</param>
        /// <param name="innovator">Innovator instance</param>
        /// <returns>Number of the related Items</returns>
        public int GetRelationshipCount(Item parent, string relationshipType, Innovator innovator)
        {
            try
            {
                int returnValue = 0;

                Item relationships = parent.fetchRelationships(relationshipType);
                if (relationships == null || relationships.isError())
                    return returnValue;

                // Only relationship items nested under an item are counted; a parent with no
                // relationships gives 0.
                Item relationshipItems = relationships.getItemsByXPath("//Item/Relationships/Item");
                if (relationshipItems == null || relationshipItems.isError())
                {
                    return returnValue;
                }

                returnValue = relationshipItems.getItemCount();
                return returnValue;

            }
            catch (System.Exception e)
            {
                // Wrapping in a plain Exception keeps only the message; the original type and
                // stack trace are lost.
                throw new System.Exception(e.Message);
            }
        }


        /// <summary>
        /// Sets the value of the variable
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <param name="value">Variable value</param>
        /// <param name="innovator">Innovator instance</param>
        /// <returns></returns>
        public Item SetVariable(string name, string value, Innovator innovator)
        {
            Item oldVarItem = this.GetVariableItemByName(name, innovator);

            // The variable must exist, because GetVariableItemByName throws otherwise; this method
            // never creates one.
            oldVarItem.setProperty("value", value);
            Item resultItem = oldVarItem.apply("edit");
            CheckItem(resultItem, "ArasUtil.setVariable -> ResultItem");
            return resultItem;
        }

        /// <summary>
        /// Retrieve the variable by name from Aras Innovator.
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <param name="innovator">Innovator instance</param>
        /// <returns></returns>
        public Item GetVariableItemByName(string name, Innovator innovator)
        {
            Item varItem = innovator.newItem("Variable", "get");
            varItem.setProperty("name", name);
            Item resultItem = varItem.apply();
            CheckItem(resultItem, "ArasUtil.getVariableItemByName -> ResultItem");

            return resultItem;
        }

        /// <summary>
        /// Retrieve the variable value by name from Aras Innovator.
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <param name="innovator">Innovator instance</param>
        public string GetValueByName(string name, Innovator innovator)
        {
            string resultStr = string.Empty;

            Item varItem = innovator.newItem("Variable", "get");
            varItem.setProperty("name", name);
            Item resultItem = varItem.apply();

            if (resultItem == null)
            {
                throw new PwbException("Errors retrieving value for Variable: [" + name + "].");
            }

            if (resultItem.isError())
            {
                string errorStr = resultItem.getErrorString();
                throw new PwbException("Errors retrieving value for Variable: [" + name + "]. " + errorStr);
            }

            resultStr = resultItem.getProperty("value");

            // An empty value falls back to default_value; a value that is only whitespace is
            // returned as it is.
            if (resultStr == string.Empty) //try to read the default value
            {
                resultStr = resultItem.getProperty("default_value");
            } 

            return resultStr;
        }

        /// <summary>
        /// Checks whether this variable exists in Aras Innovator database.
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="VarName">Variable name</param>
        /// <param name="VarValue">Variable value</param>
        /// <returns>True - Variable exists, False - Variable does not exist</returns>
        public bool VariableExists(Innovator InnovatorObj, string VarName, out string VarValue)
        {
            Item RequestItem = InnovatorObj.newItem("Variable", "get");
            RequestItem.setProperty("name", VarName);
            Item ResultItem = RequestItem.apply();

            // Any error, including a missing variable, gives false and an empty value instead of
            // an exception.
            if ((ResultItem == null) || ResultItem.isError())
            {
                VarValue = "";
                return false;
            }
            VarValue = ResultItem.getProperty("value");
            return true;
        }
        #endregion Variables

        #region Error management

        /// <summary>
        /// Provides name of an Item to be displayed
        /// </summary>
        /// <param name="ItemObj">Innovator item</param>
        /// <param name="CatiaFileType">Catia name of the file</param>
        /// <returns>Name of the Item used for dislplaing</returns>
        public string GetDisplayName(Item ItemObj, string CatiaFileType)
        {
            string DisplayType = ItemObj.getType();
            string DisplayName = "";
            if ("Part" == DisplayType)
            {
                DisplayName = ItemObj.getProperty("item_number");
            }
            else if (CatiaFileType == DisplayType)
            {
                DisplayName = ItemObj.getProperty("item_number");
            }
            else if ("File" == DisplayType)
            {
                DisplayName = ItemObj.getProperty("filename");
            }
            else
            {
                DisplayName = ItemObj.getType() + "[" + ItemObj.getProperty("keyed_name") + "]";
            }
            return DisplayName;
        }

        /// <summary>
        /// Provides a error message of an Item
        /// </summary>
        /// <param name="ErrorItemObj">Innovator item</param>
        /// <returns>Error string</returns>
        public string GetErrorMessage(Item ErrorItemObj)
        {
            string ErrorCode = ErrorItemObj.getErrorCode();
            string ErrorString = ErrorItemObj.getErrorString();
            string ErrorDetail = ErrorItemObj.getErrorDetail();
            string Message = ErrorString + " (" +
                " code:\"" + ErrorCode + "\", " +
                "detail:\"" + ErrorDetail + "\"" +
                " )";
            return Message;
        }



        /// <summary>
        /// Verifies an expression is null
        /// </summary>
        /// <param name="ObjToCheck">The object to evaluate</param>
        /// <remarks>PwbException is thrown if object is null</remarks>
        public void CheckForNull(object ObjToCheck)
        {
            CheckForNull(ObjToCheck, null);
        }

        /// <summary>
        /// Verifies an expression is null
        /// </summary>
        /// <param name="ObjToCheck">The object to evaluate</param>
        /// <param name="ErrorStringIfNull">Error description to use when the object is null</param>
        /// <remarks>PwbException is thrown if object is null</remarks>
        public void CheckForNull(object ObjToCheck, string ErrorStringIfNull)
        {
            if (ObjToCheck == null)
            {
                // main error
                string Message = (ErrorStringIfNull != null) ?
                        ErrorStringIfNull + " (object is null)" :
                        "object is null";

                throw new PwbException(Message);
            }
        }
        
        /// <summary>
        /// Verifies an item exists and has no errors
        /// </summary>
        /// <param name="ItemObjToCheck">The Item to evaluate</param>
        /// <remarks>PwbException is thrown if Item does not exist or is an error</remarks>
        public void CheckItem(Item ItemObjToCheck)
        {
            CheckItem(ItemObjToCheck, null);
        }

        /// <summary>
        /// Verifies an item exists and has no errors
        /// </summary>
        /// <param name="ItemObjToCheck">The Item to evaluate</param>
        /// <param name="ErrorStringIfFailed">Error description to use when the check fails</param>
        /// <remarks>PwbException is thrown if Item does not exist or is an error</remarks>
        public void CheckItem(Item ItemObjToCheck, string ErrorStringIfFailed)
        {
            // check for null
            if (ItemObjToCheck == null)
            {
                // main error
                string Message = (ErrorStringIfFailed != null) ?
                        "Item does not exist (" + ErrorStringIfFailed + ")" :
                        "Item does not exist";

                throw new PwbException(Message);
            }
            if (ItemObjToCheck.isError())
            {
                // main error
                string Message = (ErrorStringIfFailed != null) ?
                        ErrorStringIfFailed + " (" + ItemObjToCheck.getErrorString() + ")" :
                        ItemObjToCheck.getErrorString();

                throw new PwbException(Message, ItemObjToCheck);
            }
        }
        #endregion Error management

        #region Preload Data

        /// <summary>
        /// Retrieves Preload data for Objects of one Item
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmSessionInfoObj">Session with grant information</param>
        /// <param name="Objects">Collection of objects</param>
        internal void PreLoadData(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ICollection<PdmObject> Objects)
        {

            var DeferredPartObjects = new Dictionary<string, PdmObject>();
            var bomObjType = PdmSessionInfoObj.GetArasBomObjectType();
            var fileMappingExists = PdmSessionInfoObj.ConfigHasFileAttributeMapping();
            foreach (PdmObject po in Objects)
            {
                // Only BOM-type objects are deferred when the configuration maps file attributes;
                // everything else gets its load data from its own item right away, so a false or
                // missing mapping flag skips the part-to-CAD query entirely.
                if (po.InternalItem.getType() == bomObjType && fileMappingExists != false)
                {
                    // Keyed by item id, so two objects with the same id throw on Add.
                    DeferredPartObjects.Add(po.InternalItem.getID(), po);
                }
                else
                {
                    po.SetLoadData(po.InternalItem);
                }
            }

            // Nothing was deferred, so the batch query below is skipped; an empty id list would
            // otherwise build "IN ()", which is not valid SQL.
            if (DeferredPartObjects.Count == 0)
                return;

            //expand all parts in one go so the database is not queried per part
            ICollection<String> PartsToExpand = DeferredPartObjects.Keys;
            // All deferred part ids go into a single SQL call instead of one query per part; the
            // result rows carry source_id (the part) and expanded_id (the CAD item picked for it).
            Item Res = GetExpandPartCadRelations(InnovatorObj, PartsToExpand);
            CheckItem(Res);

            // The dictionary must contain CATDrawingType and CatiaFileType; a missing key throws
            // KeyNotFoundException.
            String DrawingType = PdmSessionInfoObj.GetSessionInfoDictionary()["CATDrawingType"];
            for (int i = 0; i < Res.getItemCount(); i++)
            {
                Item PartCadRow = Res.getItemByIndex(i);
                String originalCADType = PdmSessionInfoObj.GetSessionInfoDictionary()["CatiaFileType"];
                String ExpandedCadId = PartCadRow.getProperty("expanded_id");
                String originalPartId = PartCadRow.getProperty("source_id");

                // The CAD item is fetched by expanded_id, not by related_id, so the load data
                // comes from the CAD item the query chose for that part's configuration.
                Item CadDocument = InnovatorObj.getItemById(originalCADType, ExpandedCadId);
                CheckItem(CadDocument, "Object of type " + originalCADType + " does not exist.");
                // The classification is prefixed with "/" and the CAD type to form a path, for
                // example "/CAD/Drawing", so it can be compared directly with the configured
                // CATDrawingType value.
                String classification = "/" + originalCADType + "/" + CadDocument.getProperty("classification");

                // CAD items whose path equals the drawing type never supply load data; a deferred
                // part that only has such rows keeps no load data from this method.
                if (classification != DrawingType)
                {//take it from the related data node
                    PdmObject poToPutLoadData;
                    // TryGetValue is used because a row may reference a part that was not
                    // deferred; if several rows match the same part, the last matching row wins.
                    if (DeferredPartObjects.TryGetValue(originalPartId, out poToPutLoadData))
                    {
                        poToPutLoadData.SetLoadData(poToPutLoadData.InternalItem, CadDocument);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves Preload data for Relations 
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmSessionInfoObj">Session with grant information</param>
        /// <param name="Relations">Collection of relations</param>
        internal void PreLoadData(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ICollection<PdmRelation> Relations) 
        {
            List<ExpandUtil.ExpandInput> InputRelations = new List<ExpandUtil.ExpandInput>();


            String ArasBomInstanceType = PdmSessionInfoObj.GetArasBomInstanceType();
            foreach (PdmRelation pr in Relations)
            {
                ExpandUtil.ExpandInput exi = new ExpandUtil.ExpandInput();
                exi.RelationType = ArasBomInstanceType;
                exi.SourceId = pr.InternalItem.getID();
                InputRelations.Add(exi);
            }

            ExpandUtil eu = new ExpandUtil();
            // One ExpandAll call covers all relations; relations without an entry in the result
            // keep no load data.
            IDictionary<String, List<Item>> relationItemMapping = eu.ExpandAll(InnovatorObj, InputRelations);

            foreach (PdmRelation pr in Relations)
            {
                //retrieve the value from the dic by the id of the current part...
                String relationId = pr.InternalItem.getID();
            
                List<Item> relationItems = null;
                if (relationItemMapping.TryGetValue(relationId, out relationItems))
                {
                    pr.SetLoadData(pr.InternalItem, relationItems);
                }
            }           
        }

        /// <summary>
        /// Retrieves Preload data for a Node
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PdmSessionInfoObj">Session with grant information</param>
        /// <param name="Node">Requested node, represents the Structure Node (PdmStructureNode), Node (PdmNode), Object (PdmObject) or Child (PdmRelation)</param>
        internal void PreLoadData(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, PdmNode Node)
        {
            if (Node is PdmRelation)
            {
                ExpandUtil eu = new ExpandUtil();
                PdmRelation Relation = (PdmRelation)Node;
                String relationId = Relation.InternalItem.getID();

                List<Item> attrNameValuePairs = eu.GetRelatedItems(InnovatorObj, relationId, PdmSessionInfoObj.GetArasBomInstanceType());

                Relation.SetLoadData(Relation.InternalItem, attrNameValuePairs);


            }
            else if (Node is PdmObject)
            {
                // A single object goes through the collection overload, so it follows the same
                // deferral and batch query rules.
                List<PdmObject> po = new List<PdmObject>(1);
                po.Add((PdmObject)Node);
                PreLoadData(InnovatorObj, PdmSessionInfoObj, po);
            }
            else
            {
                throw new ArgumentException("Nota valid argument type: [" + Node.GetType().Name + "]");
            }
        }

        /// <summary>
        /// Gets from the variet of highest level Cad Representaation for the current part
        /// from the same configuartion 
        /// </summary>
        /// <param name="InnovatorObj">Innovator instance</param>
        /// <param name="PartIds">Collection of Part Ids</param>
        public Item GetExpandPartCadRelations (Innovator InnovatorObj, ICollection<String> PartIds)
        {
            // Builds a quoted, comma-separated list, for example ('A','B'); each id is escaped
            // because it is placed straight into the SQL text.
            StringBuilder Ids = new StringBuilder("(");
            bool First = true;
            foreach(String PartId in PartIds)
            {
                if(First)
                    First=false;
                else
                    Ids.Append(",");

                Ids.Append("'"+ EscapeSqlLiteral(PartId) + "'");
            }
            Ids.Append(")");


            /*
            SQL returns: (SOURCE_ID, ID, RELATED_ID, EXPANDED_ID)
Explanation:
ID,SOURCE_ID, RELATED_ID - Ids of the Direct Part Cad Relations
EXPANDED_ID - The ID of the last(highest leve) Cad in the current configuration that is related to the same Part that owns the 'direct' cad
            */
            StringBuilder GetMaxGenCadRelationsOfConfigIds = new StringBuilder();
            // Inner query: for each CAD item in the same configuration as a CAD item linked to a
            // requested part, related_cad_gen is the highest generation, at or below its own, that
            // also has a PART_CAD link.
            GetMaxGenCadRelationsOfConfigIds.AppendLine(" SELECT current_cad.ID, current_cad.MAJOR_REV, current_cad.GENERATION, current_cad.CONFIG_ID, ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(" ( ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"	SELECT MAX(cad_version_set.GENERATION) max_gen ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"		FROM [CAD] cad_version_set ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"		INNER JOIN PART_CAD pcad ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"			ON pcad.RELATED_ID = cad_version_set.ID ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"			AND cad_version_set.CONFIG_ID = current_cad.CONFIG_ID ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"			AND cad_version_set.GENERATION <= current_cad.GENERATION ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"	GROUP BY cad_version_set.CONFIG_ID ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(" ) related_cad_gen");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(" FROM [CAD] current_cad ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(" INNER JOIN [CAD] direct_cad ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"	ON direct_cad.CONFIG_ID = current_cad.CONFIG_ID ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"	AND direct_cad.GENERATION <= current_cad.GENERATION ");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(" INNER JOIN PART_CAD direct_pcads");
            GetMaxGenCadRelationsOfConfigIds.AppendLine(@"	ON direct_cad.ID = direct_pcads.RELATED_ID");
             
            GetMaxGenCadRelationsOfConfigIds.AppendLine(" WHERE direct_pcads.source_id IN " + Ids.ToString());

            StringBuilder GetRelationsOfConfigIdsWithMaxGeneration = new StringBuilder();
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" SELECT related_pcads.SOURCE_ID, related_pcads.ID, related_pcads.RELATED_ID, ");
            // EXPANDED_ID is the CAD id of the highest generation within the group, found by
            // config_id and generation; this relies on one row per config_id and generation.
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" 		(SELECT ID from [CAD] where CONFIG_ID = related_cads.CONFIG_ID and GENERATION = MAX(related_cads.GENERATION)) EXPANDED_ID ");
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" FROM ");
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" ( ");
            GetRelationsOfConfigIdsWithMaxGeneration.Append(GetMaxGenCadRelationsOfConfigIds);
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" ) related_cads");
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" INNER JOIN [CAD] direct_cads ");
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(@"	ON related_cads.CONFIG_ID = direct_cads.CONFIG_ID ");
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(@"	AND related_cads.related_cad_gen = direct_cads.GENERATION ");
            
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" INNER JOIN PART_CAD related_pcads ");
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(@"	ON direct_cads.id = related_pcads.RELATED_ID ");
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" INNER JOIN PART parts ");
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(@"	ON parts.id = related_pcads.source_id");

            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" WHERE related_pcads.source_id IN " + Ids.ToString()); 
            // A part that is not released accepts any generation; a released part only accepts CAD
            // items with the same major revision, so the result does not jump to a newer major
            // revision.
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(@"	AND ((parts.IS_RELEASED = 0) OR ((parts.IS_RELEASED = 1) AND (related_cads.MAJOR_REV = direct_cads.MAJOR_REV)))");

            // Grouping by configuration and generation together with the relation columns makes
            // MAX(GENERATION) in the EXPANDED_ID subquery apply per relation.
            GetRelationsOfConfigIdsWithMaxGeneration.AppendLine(" GROUP BY related_cads.CONFIG_ID, related_cads.related_cad_gen, related_pcads.SOURCE_ID, related_pcads.ID, related_pcads.RELATED_ID ");


            // applySQL runs raw SQL against the database tables, so the table and column names
            // here must match the schema exactly.
            Item Res = InnovatorObj.applySQL(GetRelationsOfConfigIdsWithMaxGeneration.ToString());
            CheckItem(Res);

            return Res;
        }

        public Item GetDirectPartCadRelations (Innovator InnovatorObj, List<String> PartIds)
        {
            StringBuilder Ids = new StringBuilder("(");
            bool First = true;
            foreach(String PartId in PartIds)
            {
                if(First)
                    First=false;
                else
                    Ids.Append(",");

                Ids.Append("'"+ EscapeSqlLiteral(PartId) + "'");
            }
            Ids.Append(")");

            StringBuilder GetDirectPartCadRelationsInnerQuery = new StringBuilder();
            // Per part, takes the highest CAD generation among its linked CAD items; the outer
            // query joins back to return only the PART_CAD rows at that generation, and ties give
            // several rows.
            GetDirectPartCadRelationsInnerQuery.AppendLine(" SELECT pcad.SOURCE_ID, MAX(cad.GENERATION) MAX_GEN FROM [PART_CAD] pcad");
            GetDirectPartCadRelationsInnerQuery.AppendLine(" INNER JOIN [CAD] cad ON cad.ID = pcad.RELATED_ID");
            GetDirectPartCadRelationsInnerQuery.AppendLine(" WHERE pcad.SOURCE_ID IN ");
            GetDirectPartCadRelationsInnerQuery.AppendLine(Ids.ToString());
            GetDirectPartCadRelationsInnerQuery.AppendLine(" GROUP BY pcad.SOURCE_ID");

            StringBuilder GetDirectPartCadRelations = new StringBuilder();
            GetDirectPartCadRelations.AppendLine(" SELECT pcad.ID, pcad.SOURCE_ID, pcad.RELATED_ID FROM");
            GetDirectPartCadRelations.AppendLine(" (");
            GetDirectPartCadRelations.AppendLine(GetDirectPartCadRelationsInnerQuery.ToString());
            GetDirectPartCadRelations.AppendLine(" ) max_qry");
            GetDirectPartCadRelations.AppendLine(" INNER JOIN [PART_CAD] pcad ON max_qry.SOURCE_ID = pcad.SOURCE_ID ");
            GetDirectPartCadRelations.AppendLine(" INNER JOIN [CAD] cad ON cad.ID = pcad.RELATED_ID and max_qry.MAX_GEN = cad.GENERATION");
            Item Res = InnovatorObj.applySQL(GetDirectPartCadRelations.ToString());
            CheckItem(Res);

            return Res;
        }

        /// <summary>
        /// Escapes a value to be used inside a quoted SQL string literal.
        /// </summary>
        private static string EscapeSqlLiteral(string Value)
        {
            // Doubling single quotes keeps a value inside a quoted SQL literal, for example O'Neil
            // becomes O''Neil; null stays null, which then adds nothing to the concatenated text.
            return (Value == null) ? null : Value.Replace("'", "''");
        }
        #endregion PreLoad Data
    }
}
