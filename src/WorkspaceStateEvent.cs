/*
 * Event payload for workspace state changes: a state (Opened, Closing or Closed) paired with the
 * WorkspaceInfo it concerns, plus the matching handler delegate. Both values are fixed at
 * construction and exposed read-only.
 */
using System;
using Agilent.B1500.Workspace.ServiceInterface;

namespace Agilent.B1500.Workspace
{
    [Serializable]
    public enum WorkspaceState{
        Opened,
        Closing,
        Closed
    }

    public class WorkspaceStateEventArgs : EventArgs{
        WorkspaceInfo workspaceInfo;
        /// <summary>
        /// The Closed initializer never shows, because the only constructor overwrites it.
        /// </summary>
        WorkspaceState workspaceState = WorkspaceState.Closed;

        public WorkspaceStateEventArgs(WorkspaceState workspaceState, WorkspaceInfo workspaceInfo){
            this.workspaceState = workspaceState;
            this.workspaceInfo  = workspaceInfo;
        }

        public WorkspaceState WorkspaceState{
            get{
                return workspaceState;
            }
        }

        public WorkspaceInfo WorkspaceInfo{
            get{
                return workspaceInfo;
            }
        }
    }

    public delegate void WorkspaceStateEventHandler(object sender, WorkspaceStateEventArgs e);
}
