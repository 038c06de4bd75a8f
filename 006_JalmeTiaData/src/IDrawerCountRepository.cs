/*
 * Drawer counts, recorded one at a time and read back as a list.
 */
using JalmeTia.Core.Reporting;

namespace JalmeTia.Data;

public interface IDrawerCountRepository
{
    IReadOnlyList<DrawerCount> All();

    void Record(DrawerCount count);
}
