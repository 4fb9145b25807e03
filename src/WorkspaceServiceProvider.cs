/*
 * Remotable entry point that hands out the single shared WorkspaceManager.Instance, both through
 * the service interface and as the concrete type.
 */
using System;
using Agilent.B1500.Workspace.ServiceInterface;

namespace Agilent.B1500.Workspace
{
	public class WorkspaceServiceProvider : MarshalByRefObject, IWorkspaceServiceProvider
	{
		IWorkspaceManagement IWorkspaceServiceProvider.WorkspaceManagement{
		    get{
		    	return WorkspaceManager.Instance;
		    }
		}		
		
		public WorkspaceManager WorkspaceManager{
			get{
				return WorkspaceManager.Instance;
			}
		}		
	}
}
