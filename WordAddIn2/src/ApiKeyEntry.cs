namespace WordAddIn2
{
    // =============================================================================
    // DATA MODEL FOR API KEY MANAGER
    // =============================================================================
    public class ApiKeyEntry
    {
        public string Key { get; set; }
        public bool IsEnabled { get; set; } = true;
        public string Status { get; set; } = "[Chua kiem tra]";
        public string LastChecked { get; set; } = "";
    }
}
