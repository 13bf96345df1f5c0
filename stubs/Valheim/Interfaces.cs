// Stand-in for Valheim's interaction interfaces (the game's assembly, not available here), written for
// this project: what the player can look at (Hoverable), use (Interactable) and type text for (TextReceiver).

/// <summary>Something that shows a name and a hint when looked at.</summary>
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

/// <summary>Something the player can use with the use key.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>What receives the text typed into TextInput.</summary>
public interface TextReceiver
{
}
