/*
 * Contract for a workspace module: its descriptive information, whether the current account may
 * use it, and its create, open, close, save and remove operations.
 */
using Agilent.B1500.Workspace.ServiceInterface;

namespace Agilent.B1500.Workspace
{
    public interface IWorkspaceModule
    {
        WorkspaceInfo Information{
            get;
            set;
        }

        bool Authorized{
            get;
        }

        void CreateWorkspace(WorkspaceType type);

        void OpenWorkspace();

        void CloseWorkspace();

        void Save();

        void Remove();
    }
}
