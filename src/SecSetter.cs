#pragma warning disable 618 // the code access security policy API is obsolete, and it is what this class sets
using System;
using System.Collections;
using System.Security;
using System.Security.Policy;

namespace nxSecSetter
{
    /// <summary>
    /// Sets code groups in the machine level of the code access security policy.
    /// </summary>
    public class soapSec
    {
        /// <summary>
        /// Sets the code group Name (membership by Url, permission set Permission) in the machine
        /// policy, replacing a group of the same name, and saves that level.
        /// </summary>
        public void SetSecurety(string Name, string Description, string Permission, string Url)
        {
            PolicyLevel machine = null;
            IEnumerator levels = SecurityManager.PolicyHierarchy();
            while (levels.MoveNext())
            {
                PolicyLevel level = (PolicyLevel)levels.Current;
                if (level.Type == PolicyLevelType.Machine) machine = level;
            }
            NamedPermissionSet permissionSet = machine.GetNamedPermissionSet(Permission);
            if (permissionSet == null)
            {
                throw new ArgumentException("Unknown permission set: " + Permission);
            }
            UnionCodeGroup group = new UnionCodeGroup(new UrlMembershipCondition(Url), new PolicyStatement(permissionSet));
            group.Name = Name;
            group.Description = Description;

            CodeGroup root = machine.RootCodeGroup;
            foreach (CodeGroup child in new ArrayList(root.Children))
            {
                if (child.Name == Name) root.RemoveChild(child);
            }
            root.AddChild(group);
            machine.RootCodeGroup = root;
            // SecurityManager.SavePolicy() would save every level, and Mono cannot save its default User level.
            SecurityManager.SavePolicyLevel(machine);
        }
    }
}
