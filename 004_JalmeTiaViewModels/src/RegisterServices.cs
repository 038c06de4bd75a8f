namespace JalmeTia.ViewModels;

public sealed record RegisterServices
{
}
