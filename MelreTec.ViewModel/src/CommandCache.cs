namespace MelreTec.ViewModel;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;

/// <summary>
/// One command instance per view-model command property, created on first
/// read.
/// </summary>
internal static class CommandCache
{
  // Keyed per owning instance. A static cache that treated any two instances
  // of a view model as the same would hand every instance the first one's
  // delegate; the table lets go with the instance it belongs to instead.
  private static readonly ConditionalWeakTable<object, Dictionary<string, ICommand>> Commands = new();

  public static ICommand GetOrCreate(object owner, string commandName, System.Action<object> execute)
  {
    // Creates the owner's dictionary on first use; it lives only as long as the owner.
    var commands = Commands.GetOrCreateValue(owner);
    // Only the first delegate given for a name is kept; later ones are ignored.
    if (!commands.TryGetValue(commandName, out var command))
    {
      command = new SimpleCommand(execute);
      commands[commandName] = command;
    }
    return command;
  }
}
