using System;
using System.Collections.Generic;

namespace DormeLor.Api;

/// <summary>
/// Tags a restricted role may see: its Visu blocks, the tag ids in them and the names that reach
/// them (ids and aliases). Names ignore case, since ids taken from the path are lower-cased.
/// </summary>
public sealed class TagScope
{
    public HashSet<int> Blocks = new HashSet<int>();
    public HashSet<string> Ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
