/*
 * Binds a WorkspaceInfo record to an open Workspace and checks every operation against the
 * signed-in account from Certification.CurrentAccount. The info comes from the caller or from
 * deserialization, which sets it through the same Information setter. CreateWorkspace then stamps
 * it with a fresh module id and creator, while OpenWorkspace reopens an existing id. Save
 * serializes the whole module to XML for Workspace to store, and CreateModuleInstance turns such
 * bytes back into a module. After Dispose or Remove, every instance member except Dispose and
 * CloseWorkspace throws ObjectDisposedException.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Agilent.B1500.Library;
using Agilent.B1500.Security;
using Agilent.B1500.Workspace.ServiceInterface;

namespace Agilent.B1500.Workspace
{
    public class WorkspaceModule : IWorkspaceModule, IDisposable
    {
        private WorkspaceInfo information;
        private Workspace workspace;
        private bool disposed;

        /// <summary>
        /// Leaves information null, so a later Information assignment or CreateWorkspace supplies
        /// it; XmlSerializer needs this parameterless constructor.
        /// </summary>
        public WorkspaceModule() : this(null){
        }

        public WorkspaceModule(WorkspaceInfo workspaceInfo){
            information = workspaceInfo;
            workspace = null;
            disposed = false;
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// CloseWorkspace runs only for an explicit Dispose, and before disposed is set, because it
        /// does nothing once disposed is true.
        /// </summary>
        protected virtual void Dispose(bool disposing){
            if(!disposed){
                if(disposing)
                    CloseWorkspace();
                disposed = true;
                information = null;
                workspace = null;
            }
        }

        private void verifyInstance(){
            if(disposed)
                throw new ObjectDisposedException(this.ToString());
        }

        public WorkspaceInfo Information{
            get{
                return getInformation();
            }
            set{
                setInformation(value);
            }
        }

        private WorkspaceInfo getInformation(){
            verifyInstance();
            return information;
        }

        /// <summary>
        /// A null info is ignored. A non-null one is accepted when no module id is assigned yet, or
        /// when it has the same module id and the current account passes checkAccount; otherwise it
        /// throws. Example: once the module has id A, a member may assign another info with id A,
        /// but never one with id B.
        /// </summary>
        private void setInformation(WorkspaceInfo info){
            verifyInstance();
            if(info != null){
                if(checkInformation() == false || (information.ModuleId == info.ModuleId && checkAccount()))
                    information = info;
                else
                    throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// Kept out of Save's XML, so the stored image carries Information but not this
        /// account-dependent flag.
        /// </summary>
        [XmlIgnore]
        public bool Authorized{
            get{
                return checkAuthorization();
            }
        }
      
        private bool checkAuthorization(){
            verifyInstance();
            return checkAccount();
        }

        public void CreateWorkspace(WorkspaceType type){
            verifyInstance();

            if(workspace != null)
                throw new InvalidOperationException();

            WindowsAccount account = Certification.CurrentAccount;
            if(account == null)
                throw new UnauthorizedAccessException();

            // An assigned module id means the workspace already exists and must be reopened with
            // OpenWorkspace instead.
            if(checkInformation() == true)
                throw new InvalidOperationException();

            workspace = new Workspace(type);
            // The new info takes the id of the Workspace just created and the current account as
            // creator; the caller's name, description, password, access control and members are
            // copied over. setInformation accepts it because the old info has no module id.
            WorkspaceInfo signedInfo = new WorkspaceInfo(workspace.ModuleId, account);
            if(information != null){
                signedInfo.Name = information.Name;
                signedInfo.Description = information.Description;
                signedInfo.Password = information.Password;
                signedInfo.AccessControl = information.AccessControl;
                foreach(WindowsAccount member in information.Members)
                    signedInfo.AddMember(member);
            }
            setInformation(signedInfo);
        }

        public void OpenWorkspace(){
            verifyInstance();

            if(workspace != null)
                return;

            WindowsAccount account = Certification.CurrentAccount;
            if(account == null)
                throw new UnauthorizedAccessException();

            if(checkInformation() == false)
                throw new InvalidOperationException();
            if(checkAccount() == false)
                throw new UnauthorizedAccessException();

            workspace = new Workspace(information.ModuleId);
        }

        public void CloseWorkspace(){
            if(disposed == false && workspace != null){
                if(checkAccount() == true){
                    workspace.Close();
                    workspace = null;
                }
                else
                    throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// 所挙Workspaceは確実に廃棄される。<br/>
        /// Workspaceが開いていればそれを閉じた上で削除する。
        /// </summary>
        public void Remove(){
            verifyInstance();

            // With no module id there is nothing stored to delete, but the module is still
            // disposed.
            if(checkInformation() == true){
                if(checkAccount() == true){
                    if(workspace != null){
                        workspace.Remove();
                        workspace = null;
                    }
                    else
                        Workspace.Remove(information.ModuleId);
                }
                else
                    throw new UnauthorizedAccessException();
            }
            Dispose();                                  // [IMPORTANT]
        }

        public void Save(){
            verifyInstance();

            if(checkInformation() == true){
                if(checkAccount() == true){
                    // Without an open Workspace, the image is stored by module id through the
                    // static overload.
                    byte[] workspaceModule = createModuleImage();
                    if(workspace != null)
                        workspace.SaveInfo(workspaceModule);
                    else
                        Workspace.SaveInfo(information.ModuleId, workspaceModule);
                }
                else
                    throw new UnauthorizedAccessException();
            }
            else
                throw new InvalidOperationException();
        }

        /// <summary>
        /// False when nobody is signed in or no info is set. With access control off, any signed-in
        /// account passes; with it on, the account must equal the creator or one of the members.
        /// </summary>
        private bool checkAccount(){
             bool flag = false;
            WindowsAccount current = Certification.CurrentAccount;
            if(current != null && information != null){
                if(information.AccessControl == true){
                    if(information.Creator != null)
                        flag = information.Creator.Equals(current);
                    if(flag == false){
                        foreach(WindowsAccount account in information.Members){
                            flag = account.Equals(current);
                            if(flag == true)
                                break;
                        }
                    }
                }
                else
                    flag = true;
            }
            return flag;
        }

        private bool checkInformation(){
            bool flag = false;
            if(information != null && information.ModuleId != Guid.Empty)
                flag = true;
            return flag;
        }

        private byte[] createModuleImage(){
            byte[] image = null;
            using(MemoryStream mstream = new MemoryStream()){
                using(StreamWriter writer = new StreamWriter(mstream)){
                    XmlSerializer serializer = new XmlSerializer(GetType());
                    serializer.Serialize(writer, this);
                    writer.Flush();
                    // Setting Capacity to Length reallocates the buffer to exactly the written
                    // size, so GetBuffer returns only the XML bytes.
                    mstream.Capacity = (int)mstream.Length;
                    image = mstream.GetBuffer();
                }
            }
            return image;
        }
 
        public static WorkspaceModule CreateModuleInstance(Guid moduleId){
            return CreateModuleInstance(Workspace.LoadInfo(moduleId));
        }

        /// <summary>
        /// Returns null for a null or empty image. DTDs are rejected and no external resources are
        /// resolved while reading.
        /// </summary>
        public static WorkspaceModule CreateModuleInstance(byte[] xmlImage){
            WorkspaceModule module = null;
            if(xmlImage != null && xmlImage.Length > 0){
                using(MemoryStream mstream = new MemoryStream(xmlImage)){
                    using(StreamReader reader = new StreamReader(mstream)){
                        XmlSerializer serializer = new XmlSerializer(typeof(WorkspaceModule));
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.DtdProcessing = DtdProcessing.Prohibit;
                        settings.XmlResolver = null;
                        using(XmlReader xmlReader = XmlReader.Create(reader, settings))
                            module = (WorkspaceModule)serializer.Deserialize(xmlReader);
                    }
                }
            }
            return module;
        }
    }
}
