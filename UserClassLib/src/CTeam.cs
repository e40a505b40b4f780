using System;

namespace UserClassLib
{
    // CTeam class
    public class CTeam
    {
        // Methods for public usage
        public CTeam()
        {
            // create initial state
            this.TeamName = "New team";
            CProject p = new CProject();
            p.ProjectName = "New project";
            // Projects is typed for CProject and starts with one default project. SetValue with
            // another type throws.
            this.Projects = Array.CreateInstance(p.GetType(), 1);
            this.Projects.SetValue(p, 0);
            p = null;
            // Leader is a separate default worker, not one held in the project's Workers.
            this.Leader = new CWorker();
        }

        // Data for public usage
        public string TeamName;
        public System.Array Projects;
        public CWorker Leader;
    }
}
