/*
 * Acts as the root of the command tree and keeps two tables: commands by string name and by enum
 * value, and bound controls to their command. The constructor hooks Application.Idle, and each
 * idle pass on the creating thread runs the update walk for every registered command, which also
 * reaches their ancestors. AddTo builds menus and toolbars from mixed lists of commands, names,
 * enum values and separators.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace Solveto.Windows.Forms
{
	public class CommandManager: CommandGroup
	{
		/// <summary>
		/// Created on first access to Default, with no locking.
		/// </summary>
		private static CommandManager _default;
		private Hashtable Commands = new Hashtable();
		private Hashtable ByControl = new Hashtable();
		/// <summary>
		/// Captures the constructing thread so OnIdle can skip idle events raised on other threads.
		/// </summary>
		private readonly System.Threading.Thread Thread = System.Threading.Thread.CurrentThread;

		public CommandManager()
		{
			Application.Idle += new EventHandler(this.OnIdle);
		}

		public static CommandManager Default
		{
			get
			{
				if (_default==null)
					_default = new CommandManager();
				return _default;
			}
		}

		/// <summary>
		/// Hashtable.Add throws on a duplicate key, so two commands with the same name cannot both
		/// be registered. An enum-built command is stored under its enum value and also under its
		/// name string.
		/// </summary>
		internal void AddToTable(Command cmd)
		{
			if (cmd.CommandEnum!=null)
				Commands.Add(cmd.CommandEnum, cmd);
			if (cmd.Name!=null)
                Commands.Add(cmd.Name, cmd);
		}

		internal void AddControl(Command cmd, object control)
		{
			// The indexer overwrites, so a control bound twice maps to the last command.
			ByControl[control] = cmd;
		}

		public Command this [string name]
		{
			get
			{
				// A missing key gives null, not an exception.
				return (Command)Commands[name];                
			}
		}

		public Command this [Enum name]
		{
			get
			{
				return (Command)Commands[name];
			}
		}

		public Command FromControl(object control)
		{
			return (Command)ByControl[control];
		}

		/// <summary>
		/// A "-" string becomes a separator, and a Menu object is inserted as it is. The finished
		/// list is cast to MenuItem[], so such an object must be a MenuItem. An unknown name or any
		/// other item type throws before AddRange, leaving the menu unchanged.
		/// </summary>
		public void AddTo(Menu menu, params object[] names)
		{
			ArrayList menuItems = new ArrayList(names.Length);
			foreach (object item in names)
			{
				Command cmd = null;
				if (item is Command)
				{
					cmd = (Command)item;
				}
				else if (item is string)
				{
					string name = (string)item;
					if (name == "-")
					{
						menuItems.Add(new MenuItem("-"));
						continue;
					}
					cmd = this[name];
				}
				else if (item is Enum)
				{
					Enum name = (Enum)item;
					cmd = this[name];
				}
				else if (item is Menu)
				{
					menuItems.Add(item);
					continue;
				}
				if (cmd == null)
					throw new System.ArgumentNullException("Command " + item + " not found");
				menuItems.Add(cmd.CreateMenuItem());
			}
			menu.MenuItems.AddRange((MenuItem[])menuItems.ToArray(typeof(MenuItem)));
		}

		/// <summary>
		/// Buttons are added one by one, so a failing item leaves the earlier buttons on the
		/// toolbar. There is no Menu case here.
		/// </summary>
		public void AddTo(ToolBar tb, params object[] names)
		{
			foreach (object item in names)
			{
				Command cmd = null;
				if (item is Command)
				{
					cmd = (Command)item;
				}
				else if (item is string)
				{
					string name = (string)item;
					if (name == "-")
					{
						ToolBarButton s = new ToolBarButton();
						s.Style = ToolBarButtonStyle.Separator;
						tb.Buttons.Add(s);
						continue;
					}
					cmd = this[name];
				}
				else if (item is Enum)
				{
					Enum name = (Enum)item;
					cmd = this[name];
				}
				if (cmd == null)
					throw new System.ArgumentNullException("Command " + item + " not found");
				cmd.CreateToolBarButton(tb);
			}
		}

		/// <summary>
		/// An unknown name is ignored. The manager itself is the sender passed to the handlers.
		/// </summary>
		public void Execute(string name)
		{
			Command cmd = this[name];
			if (cmd==null)
				return;
			cmd.OnExecute(this, EventArgs.Empty);
		}

		public void Execute(Enum name)
		{
			Command cmd = this[name];
			if (cmd==null)
				return;
			cmd.OnExecute(this, EventArgs.Empty);
		}

		/// <summary>
		/// Update handlers run on every idle pass, so they must stay cheap. Mono raises Idle on
		/// every thread's message loop; the updates run only on the thread that made the manager.
		/// </summary>
		private void OnIdle(object sender, EventArgs e)
		{
			if (System.Threading.Thread.CurrentThread != Thread)
				return;
			// An enum-built command sits under two keys, so Values yields it twice and its update
			// walk runs twice per pass.
			foreach (Command cmd in Commands.Values)
				cmd.OnUpdate(e);
		}
	}
}
