namespace DallaVel
{
    /// <summary>
    /// One exercise of the package file: its module, id, name, level and description.
    /// </summary>
    public class ExerciseInfo
    {
        public string Module { get; set; }
        public string ExerciseId { get; set; }
        public string Name { get; set; }
        public string Level { get; set; }
        public string Description { get; set; }
    }
}
