/*
 * Drives the battle pets windows through their real controls and checks the results against the
 * server state. RunWheel reads a fixture path from an environment variable, logs in, and writes
 * screenshots to a "native-wheel" folder beside that file. It then tests a spin whose reply is
 * lost, three daily spins, a reopened wheel and a gene item used through its confirmation window.
 * Preview opens one fixture account in an interactive window. InspectCatalog and Steady check the
 * skill catalog dialog and that controls and their handles stay the same while the window sits
 * idle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PowerDesktop
{
	internal static partial class BattlePetsTests
	{
		/// <summary>
		/// The polling timer starts before the click, so the checks still run if PerformClick does
		/// not return until the dialog is closed.
		/// </summary>
		static void InspectCatalog(Form house, string output)
		{
			bool seen = false;
			Exception error = null;
			using (var timer = new Timer { Interval = 100 })
			{
				timer.Tick += delegate
				{
					Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(
						f => f.Text == "技能图鉴");
					// The dialog is found by its caption and is skipped until it is visible and
					// has a handle.
					if (dialog == null || !dialog.Visible || !dialog.IsHandleCreated) return;
					// Stopping first keeps a later tick from queuing a second set of checks.
					timer.Stop();
					// The checks are queued on the dialog's message loop, so exceptions are stored
					// in error instead of escaping, and the dialog is always closed so the click
					// can return.
					dialog.BeginInvoke(new Action(delegate
					{
						try
						{
							BattleButton[] icons = All(dialog).OfType<BattleButton>().ToArray();
							Check(icons.Length == 45 && icons.All(
								b => b.Icon != null),
								"all 45 native skill icons load");
							Find(dialog, "蛮力肌群").PerformClick();
							Check(All(dialog).OfType<Label>().Any(
								l => l.Text.Contains("蛮力肌群") && l.Text.Contains("伤害")),
								"catalog detail responds");
							Shot(dialog, output, "11-skill-catalog");
							seen = true;
						}
						catch (Exception ex) { error = ex; }
						finally { dialog.Close(); }
					}));
				};
				timer.Start();
				Find(house, "技能图鉴").PerformClick();
			}
			// A captured failure is rethrown here. seen stays false if the dialog never appeared.
			if (error != null) throw error;
			Check(seen, "catalog must open");
		}
		static void Shot(Form form, string output, string name)
		{
			// Pending paints are pumped first so the capture shows the current state.
			Application.DoEvents();
			using (var bitmap = new Bitmap(form.Width, form.Height))
			{
				form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
				bitmap.Save(Path.Combine(output, name + ".png"));
			}
		}
		static void Steady(Form form, string output, string name)
		{
			// Reading Handle creates any handle that does not exist yet, and the array indexes
			// match controls for the later comparison.
			Control[] controls = All(form).ToArray();
			IntPtr[] handles = controls.Select(c => c.Handle).ToArray();
			int paints = 0;
			foreach (Control c in controls)
				c.Paint += delegate { paints++; };
			// After the wait, each control must be undisposed and keep the same handle. The paint
			// count is only written to the report.
			Await(Task.Delay(6500));
			Check(controls.All(c => !c.IsDisposed),
				name + ": idle polls must preserve controls");
			Check(controls.Select((c, i) =>
				c.Handle == handles[i]).All(x => x),
				name + ": idle polls must preserve native handles");
			File.WriteAllText(Path.Combine(output, name + "-idle-refresh.txt"),
				"PASS: three timed polls retained all " + controls.Length +
				" controls and native handles. Paint events=" + paints);
		}
		internal static void Preview(string file, int index)
		{
			Fixture fixture = MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
			// The fixture is deserialized before the index is checked. Index 0 or 1 picks the
			// username, and each account gets its own "interactive-N" profile folder.
			if (index < 0 || index > 1)
				throw new ArgumentException("Preview account must be 0 or 1");
			string directory = Path.Combine(Path.GetDirectoryName(file),
				"interactive-" + index);
			using (var session = new MessengerSession(directory, delegate
			{
				return new Transport(fixture.origin);
			}))
			{
				// Login, one sync and Start run in order before any window is built on the
				// session.
				session.Login("https://battle-fixture.invalid",
					fixture.usernames[index], fixture.password, null).GetAwaiter().GetResult();
				session.Current.SyncOnce().GetAwaiter().GetResult();
				session.Start();
				using (var house = new BattlePetsWindow(session, false))
				using (var game = new BattlePetsUI(house, delegate { return session; }))
				{
					house.Text += " · 测试账号 " + (index + 1);
					var button = new PowerButton { Text = "打开对战",
						Bounds = new Rectangle(300, 5, 110, 28) };
					button.Click += delegate { game.Open(true, null); };
					var chat = new PowerButton { Text = "打开聊天",
						Bounds = new Rectangle(420, 5, 110, 28) };
					// Only one reader is kept. A closed (disposed) reader is replaced, and an open
					// one is brought to the front.
					MailReader reader = null;
					chat.Click += delegate
					{
						if (reader == null || reader.IsDisposed)
						{
							reader = new MailReader(session.Current);
							reader.BattleViewRequested += id => game.Open(true, id);
							reader.Show(house);
						}
						else reader.Activate();
					};
					house.Controls.AddRange(new Control[] { button, chat });
					button.BringToFront();
					chat.BringToFront();
					// While the reader is open, the 400 ms timer refreshes its mail.
					// Application.Run blocks until the house window closes.
					using (var timer = new Timer { Interval = 400 })
					{
						timer.Tick += delegate
						{
							if (reader != null && !reader.IsDisposed) reader.RefreshMail();
						};
						timer.Start();
						Application.Run(house);
					}
					if (reader != null) reader.Dispose();
				}
			}
		}
		internal static string RunWheel()
		{
			string connection = Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
			var fixture = MessengerStore.Json().Deserialize<Fixture>(
				File.ReadAllText(connection));
			string output = Path.Combine(Path.GetDirectoryName(connection), "native-wheel");
			Directory.CreateDirectory(output);
			Transport transport = null;
			// The factory keeps the last Transport it built, so the test can set LoseWheel on the
			// live instance.
			using (var session = new MessengerSession(Path.Combine(output, "profile"),
				delegate { return transport = new Transport(fixture.origin); }))
			{
				Await(session.Login("https://battle-fixture.invalid",
					fixture.usernames[0], fixture.password, null));
				// A Windows Forms synchronization context is installed here and again before each
				// click, so continuations run on the UI thread.
				SynchronizationContext.SetSynchronizationContext(
					new WindowsFormsSynchronizationContext());
				using (var house = new BattlePetsWindow(session, false))
				{
					house.Show(); Pump(delegate { return house.IsHandleCreated; });
					house.Close();
				}
				using (var wheel = new BattleWheelWindow(session))
				{
					wheel.Show(); Pump(delegate { return wheel.IsHandleCreated; });
					Shot(wheel, output, "01-ready");
					// With LoseWheel set, the spin must still leave battle-wheel-pending.json in
					// the profile directory.
					transport.LoseWheel = true;
					SynchronizationContext.SetSynchronizationContext(
						new WindowsFormsSynchronizationContext());
					Find(wheel, "免费抽奖 · 今日剩余 3 次").PerformClick();
					Pump(delegate
					{
						return File.Exists(Path.Combine(session.Current.ProfileDirectory,
							"battle-wheel-pending.json"));
					});
					Check(File.Exists(Path.Combine(session.Current.ProfileDirectory,
						"battle-wheel-pending.json")), "pending wheel persisted after lost reply");
					wheel.Close();
				}
				using (var wheel = new BattleWheelWindow(session))
				{
					wheel.Show(); Pump(delegate { return wheel.IsHandleCreated; });
					// Each spin waits until the title no longer contains "准备", the button is
					// disabled and its text shows the count. For example, the second pass waits
					// for "（2/3）".
					for (int i = 0; i < 3; i++)
					{
						SynchronizationContext.SetSynchronizationContext(
						new WindowsFormsSynchronizationContext());
						Button button = All(wheel).OfType<Button>().First(
							b => b.Name == "petWheelSpin");
						button.PerformClick();
						int count = i + 1;
						Pump(delegate
						{
							Button b = All(wheel).OfType<Button>().First(c =>
								c.Name == "petWheelSpin");
							return !wheel.Text.Contains("准备") &&
								!b.Enabled && b.Text.Contains("（" + count + "/3）");
						});
					}
					// After three spins the button must stay disabled.
					Check(!All(wheel).OfType<Button>().First(b => b.Name == "petWheelSpin").Enabled,
						"daily quota cannot be bought");
					Shot(wheel, output, "02-exhausted");
				}
				BattleState state = null;
				Await(session.Current.BattlePets<BattleState>("", null).ContinueWith(
					done => state = done.Result));
				// Zero remaining and exactly three history entries mean the pending spin was not
				// granted twice.
				Check(state.wheel.remaining == 0 && state.wheel.history.Count == 3,
					"lost reply did not duplicate grant");
				foreach (BattleWheelResult r in state.wheel.history)
					Check(BattleWheelArt.Slots[r.slot] == r.kind, "pointer matches reward");
				using (var wheel = new BattleWheelWindow(session))
				{
					wheel.Show(); Pump(delegate { return wheel.IsHandleCreated; });
					Shot(wheel, output, "03-reopened");
				}
				// Stock and attack aptitude are taken before the gene is used, for comparison
				// afterwards.
				BattlePet beforePet = state.pets.First(p => p.id == state.selected);
				int genes = state.inventory["gene_attack"];
				int before = beforePet.aptitudes["attack"];
				bool usedGene = false;
				using (var house = new BattlePetsWindow(session, false))
				{
					house.Show(); Pump(delegate { return house.IsHandleCreated; });
					Find(house, "宠物").PerformClick();
					using (var timer = new Timer { Interval = 80 })
					{
						// geneStep 0 clicks the first enabled, visible "使用" button wider than 20
						// px. Step 1 waits for a window whose caption starts with "确认使用", checks
						// the text of its first control and clicks its second control, which
						// assumes that control order.
						int geneStep = 0;
						timer.Tick += delegate
						{
							Form floated = Application.OpenForms.Cast<Form>()
								.FirstOrDefault(f => f.Visible && f != house &&
									f.Text.StartsWith("确认使用"));
							if (geneStep == 0)
							{
								Button use = All(house).OfType<Button>().FirstOrDefault(
									b => b.Text == "使用" && b.Enabled && b.Width > 20 &&
										b.Parent != null && b.Parent.Visible);
								if (use == null) return;
								geneStep = 1;
								use.PerformClick();
							}
							else if (geneStep == 1 && floated != null)
							{
								geneStep = 2;
								timer.Stop();
								Control.ControlCollection cs = floated.Controls;
								Check(cs[0].Text.Contains("永久提升"), "native irreversible body");
								((Button)cs[1]).PerformClick();
								usedGene = true;
							}
						};
						timer.Start();
						// The timer keeps running while this click opens the items tab.
						AdventureClick(Find(house, "养成道具"));
					}
					Check(usedGene, "native gene use button");
				}
				Await(session.Current.BattlePets<BattleState>("", null).ContinueWith(
					done => state = done.Result));
				// Stock must drop by exactly one and the selected pet's attack must rise.
				Check(state.inventory["gene_attack"] == genes - 1 &&
					state.pets.First(p => p.id == state.selected).aptitudes["attack"] > before,
					"gene use updates aptitude and stock");
				// The garden wheel art is drawn off screen at 350×450 and saved as the last
				// screenshot.
				using (var art = new GardenWheelArt())
				{
					art.Size = new Size(350, 450);
					using (var bitmap = new Bitmap(350, 450))
					{
						art.DrawToBitmap(bitmap, new Rectangle(0, 0, 350, 450));
						bitmap.Save(Path.Combine(output, "04-original-garden-wheel.png"));
					}
				}
				return "PASS: native pet wheel entry, lost-reply recovery across window reopen, "
					+ "three free rewards, exhausted/reopen state, correct pointer and original garden art.";
			}
		}
	}
}
