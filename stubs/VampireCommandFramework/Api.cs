// Stand-in for the chat command framework (VampireCommandFramework): the attributes, the chat
// context and the middleware base class that the mod uses.
using System.Reflection;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace VampireCommandFramework;

[AttributeUsage(AttributeTargets.Class)]
public class CommandGroupAttribute : Attribute
{
    public CommandGroupAttribute(string name, string shortHand = null)
    {
        Name = name;
        ShortHand = shortHand;
    }

    public string Name { get; }
    public string ShortHand { get; }
}

[AttributeUsage(AttributeTargets.Method)]
public class CommandAttribute : Attribute
{
    public CommandAttribute(string name, string shortHand = null, string usage = null, string description = null,
        string id = null, bool adminOnly = false)
    {
        Name = name;
        ShortHand = shortHand;
        Usage = usage;
        Description = description;
        Id = id;
        AdminOnly = adminOnly;
    }

    public string Name { get; }
    public string ShortHand { get; }
    public string Usage { get; }
    public string Description { get; }
    public string Id { get; }
    public bool AdminOnly { get; }
}

public interface ICommandContext
{
    bool IsAdmin { get; }
    string Name { get; }
    void Reply(string v);
}

/// <summary>A chat line from a player, as the host hands it over.</summary>
public class VChatEvent
{
    public VChatEvent(Entity senderUserEntity, Entity senderCharacterEntity, User user, string message)
    {
        SenderUserEntity = senderUserEntity;
        SenderCharacterEntity = senderCharacterEntity;
        User = user;
        Message = message;
    }

    public Entity SenderUserEntity { get; }
    public Entity SenderCharacterEntity { get; }
    public User User { get; }
    public string Message { get; }
}

public class ChatCommandContext : ICommandContext
{
    public ChatCommandContext(VChatEvent e) => Event = e;

    public VChatEvent Event { get; }
    public bool IsAdmin => Event.User.IsAdmin;
    public string Name => Event.User.CharacterName.ToString();

    public void Reply(string v)
    {
        var msg = new FixedString512Bytes(v);
        // Passes a default EntityManager, where the framework's own reply passes the server
        // world's entity manager.
        ServerChatUtils.SendSystemMessageToClient(default, Event.User, ref msg);
    }
}

public abstract class CommandMiddleware
{
    public virtual bool CanExecute(ICommandContext ctx, CommandAttribute attribute, MethodInfo method) => true;
    public virtual void BeforeExecute(ICommandContext ctx, CommandAttribute attribute, MethodInfo method) { }
    public virtual void AfterExecute(ICommandContext ctx, CommandAttribute attribute, MethodInfo method) { }
}

/// <summary>The built-in check that keeps adminOnly commands to admins.</summary>
internal class AdminMiddleware : CommandMiddleware
{
    public override bool CanExecute(ICommandContext ctx, CommandAttribute attribute, MethodInfo method) =>
        !attribute.AdminOnly || ctx.IsAdmin;
}
