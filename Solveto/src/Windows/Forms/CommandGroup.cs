/*
 * Forms a tree of handler groups linked by Parent, with a CommandManager at the root. Execute and
 * update notifications start at a node and bubble to every ancestor. The resource manager and
 * command manager are found by walking up the same chain. A command joins the manager's lookup
 * table only when it is added under a node that already reaches the manager, so the tree has to be
 * built from the root downward.
 */
using System;
using System.Resources;
using System.Windows.Forms;

namespace Solveto.Windows.Forms
{
	public class CommandGroup
	{
		protected CommandGroup Parent;
		/// <summary>
		/// Filled straight from the constructor's delegates; either may be null.
		/// </summary>
		protected event EventHandler Execute;
		protected event EventHandler Update;
		private ResourceManager _rm;

		public CommandGroup(EventHandler onExecute, EventHandler onUpdate)
		{
			Execute = onExecute;
			Update = onUpdate;
		}

		public CommandGroup()
		{

		}

		public ResourceManager ResourceManager
		{
			get
			{
				// The nearest ancestor with its own resource manager wins, so a group can override
				// its parent's.
				for (CommandGroup o = this; o != null; o = o.Parent)
				{
					if (o._rm != null)
						return o._rm;
				}
				return null;
			}
			set
			{
				_rm = value;
			}
		}

		public CommandManager CommandManager
		{
			get
			{
				for (CommandGroup o = this; o!=null; o = o.Parent)
				{
					CommandManager cm = o as CommandManager;
					if (cm!=null)
						return cm;
				}
				return null;
			}
		}

		public void Add(CommandGroup cmd)
		{
			Command c = cmd as Command;
			// A command built with a null string name is attached but never entered in the
			// manager's tables.
			if (c != null && c.Name != null)
			{
				CommandManager cm = CommandManager;
				if (cm!=null)
					cm.AddToTable(c);
			}
			// Parent is set after registration, so the manager lookup above uses this group's
			// chain, not the new node's.
			cmd.Parent = this;
		}

		/// <summary>
		/// Text is localized first. Image index -1 and Shortcut.None give a text-only toolbar
		/// button with no key.
		/// </summary>
		public Command Add(string name, string text, EventHandler onExecute, EventHandler onUpdate)
		{
			text = GetText(text);
			Command c = new Command(name, text, -1, onExecute, onUpdate, Shortcut.None);
			Add(c);
			return c;
		}

		public Command Add(string name, string text, EventHandler onExecute)
		{
			return Add(name, text, onExecute, null);
		}

		/// <summary>
		/// The enum member name serves as the resource key and, when no resource matches, as the
		/// displayed text.
		/// </summary>
		public Command Add(Enum name, int imageIndex, EventHandler onExecute, EventHandler onUpdate, Shortcut shortcut)
		{
			string text = GetText(name.ToString());
			Command c = new Command(name, text, imageIndex, onExecute, onUpdate, shortcut);
			Add(c);
			return c;
		}

		public Command Add(Enum name, string text, int imageIndex, EventHandler onExecute, EventHandler onUpdate, Shortcut shortcut)
		{
			text = GetText(text);
			Command c = new Command(name, text, imageIndex, onExecute, onUpdate, shortcut);
			Add(c);
			return c;
		}

		public Command Add(Enum name, string text, EventHandler onExecute, EventHandler onUpdate)
		{
			return Add(name, text, -1, onExecute, onUpdate, Shortcut.None);
		}

		public Command Add(Enum name, string text, int imageIndex, EventHandler onExecute, Shortcut shortcut)
		{
			return Add(name, text, imageIndex, onExecute, null, shortcut);
		}

		public Command Add(Enum name, string text, int imageIndex, EventHandler onExecute)
		{
			return Add(name, text, imageIndex, onExecute, Shortcut.None);
		}

		public Command Add(Enum name, string text, EventHandler onExecute, Shortcut shortcut)
		{
			return Add(name, text, -1, onExecute, shortcut);
		}

		public Command Add(Enum name, string text, EventHandler onExecute)
		{
			return Add(name, text, -1, onExecute, Shortcut.None);
		}

		public CommandGroup Add(EventHandler onExecute, EventHandler onUpdate)
		{
			CommandGroup cg = new CommandGroup(onExecute, onUpdate);
			Add(cg);
			return cg;
		}

		/// <summary>
		/// The command's own handler runs first, then each ancestor's, all with the same sender. A
		/// click on a command in group G under manager M runs the command's, G's and M's handlers
		/// in that order.
		/// </summary>
		public void OnExecute(object sender, EventArgs e)
		{
			if (Execute!=null)
				Execute(sender, e);
			if (Parent!=null)
				Parent.OnExecute(sender, e);
		}

		/// <summary>
		/// Each level passes itself as sender, so a group's Update handler receives the group, not
		/// the command that started the walk.
		/// </summary>
		public void OnUpdate(EventArgs e)
		{
			if (Update!=null)
				Update(this, e);
			if (Parent!=null)
				Parent.OnUpdate(e);
		}

		/// <summary>
		/// Returns the input unchanged when no resource manager is reachable or when it has no
		/// string under that key.
		/// </summary>
		protected string GetText(string text)
		{
			ResourceManager rm = ResourceManager;
			if (rm==null)
				return text;
			string t = rm.GetString(text);
			if (t == null)
				return text;
			return t;
		}
	}
}
