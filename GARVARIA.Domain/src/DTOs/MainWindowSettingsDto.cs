namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// Saved placement of the main window.
    /// </summary>
    public class MainWindowSettingsDto
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string WindowState { get; set; } = "Normal";
    }
}
