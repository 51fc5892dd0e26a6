namespace Peltafen.Compliance.Workflows.Courses.Dto.Participants
{
    /// <summary>
    /// A user as the process inbox shows the sender of a task.
    /// </summary>
    public class CourseUserDto
    {
        public string FullName { get; set; }
    }
}
