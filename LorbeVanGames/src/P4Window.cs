/*
 * A Connect Four window for one account playing a named opponent, where game state arrives as
 * dictionaries from P4Hub.Api. The constructor builds seven column buttons, a painted 6×7 board
 * and accept/decline buttons. On first show it either renders a supplied state or asks the server
 * to create a game, then polls every 1.2 seconds. All shown server calls go through Action, which
 * renders each reply and saves it to a per-account file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class P4Window:Form{
 /// <summary>
 /// busy stops a timer poll and a click from sending overlapping requests.
 /// </summary>
 string account,peer,id="";Dictionary<string,object>state;bool busy;Timer timer=new Timer{Interval=1200};
 Label status=new Label(),players=new Label();Button[]columns=new Button[7];Button accept=new Button(),decline=new Button();
 /// <summary>
 /// Row-major board, index r*7+c; 0 is empty, 1 and 2 are the two players.
 /// </summary>
 Panel board=new Panel();int[]cells=new int[42];
 public P4Window(string email,string opponent,Dictionary<string,object> initial=null){
  account=email;peer=opponent;state=initial;
  Text="Puissance 4 — LorbeVan · "+email;ClientSize=new Size(498,535);FormBorderStyle=FormBorderStyle.FixedSingle;
  MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(20,22,43);ForeColor=Color.White;
  players.SetBounds(15,12,465,42);players.Text=account+"\ncontre "+peer;
  status.SetBounds(15,61,465,44);status.Text="Connexion à la partie…";Controls.Add(players);Controls.Add(status);
  for(int i=0;i<7;i++){
   int col=i;Button b=new Button{Text="↓ "+(i+1),Name="Column"+i,Bounds=new Rectangle(20+i*66,112,60,29),
    Enabled=false,BackColor=Color.FromArgb(76,62,124),FlatStyle=FlatStyle.Flat};
   // col is copied per iteration so each handler keeps its own column.
   b.Click+=async delegate{await Action("move",col);};columns[i]=b;Controls.Add(b);
  }
  board.SetBounds(18,150,464,342);board.BackColor=Color.FromArgb(36,54,122);
  board.Paint+=delegate(object s,PaintEventArgs e){
   e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
   for(int r=0;r<6;r++)for(int c=0;c<7;c++){
    Color main=cells[r*7+c]==1?Color.FromArgb(243,85,108):cells[r*7+c]==2?Color.FromArgb(255,206,68):Color.FromArgb(15,21,45);
    using(SolidBrush bb=new SolidBrush(main))e.Graphics.FillEllipse(bb,c*66+9,r*56+6,46,46);
   }
  };Controls.Add(board);
  accept.Text="Accepter";accept.Name="Accept";accept.SetBounds(18,500,120,28);accept.Click+=async delegate{await Action("accept",-1);};
  decline.Text="Refuser";decline.Name="Decline";decline.SetBounds(150,500,120,28);
  decline.Click+=async delegate{
   // While playing, this button resigns and asks first; otherwise it declines the invitation
   // without asking.
   if(state!=null&&(string)state["status"]=="playing"&&MessageBox.Show("Abandonner cette partie ?","Puissance 4",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
   await Action(state!=null&&(string)state["status"]=="playing"?"resign":"decline",-1);
  };
  Controls.Add(accept);Controls.Add(decline);accept.Visible=decline.Visible=false;
  // The tick handler skips polling until id is non-empty, so no state request goes out before
  // create returns.
  Shown+=async delegate{if(initial!=null){id=(string)initial["id"];Render(initial);}else await Action("create",-1);timer.Start();};
  timer.Tick+=async delegate{if(!busy&&!String.IsNullOrEmpty(id))await Action("state",-1);};
  FormClosed+=delegate{timer.Dispose();};
 }
 async Task Action(string op,int col){
  // A request made while another runs is dropped, not queued.
  if(busy)return;busy=true;
  try{
   var args=new Dictionary<string,object>{{"op",op}};if(op=="create")args["peer"]=peer;else args["id"]=id;
   // state is non-null here because column buttons are only enabled by Render.
   if(op=="move"){args["column"]=col;args["revision"]=Convert.ToInt32(state["revision"]);}
   // The window may have closed during the await.
   var r=await P4Hub.Api(account,args,false);if(IsDisposed)return;
   id=(string)r["id"];Render(r);
   File.WriteAllText(Path.Combine(Games.Dir,"p4-"+account.Replace("@","_")+".state.json"),
    new JavaScriptSerializer().Serialize(r));
  }catch(Exception ex){if(!IsDisposed)status.Text=ex.Message;}
  finally{busy=false;}
 }
 void Render(Dictionary<string,object>s){
  state=s;int n=0;foreach(object v in (System.Collections.IEnumerable)s["board"])cells[n++]=Convert.ToInt32(v);
  string st=(string)s["status"];bool mine=(string)s["turn"]==account;bool guest=(string)s["guest"]==account;
  status.Text=st=="waiting"?(guest?"Invitation de "+peer+" : acceptez pour commencer.":"Invitation envoyée. En attente de "+peer+"."):
   st=="playing"?(mine?"À vous de jouer.":"Au tour de "+peer+"."):st=="finished"?(String.IsNullOrEmpty((string)s["winner"])?"Match nul.":(string)s["winner"]==account?"Vous avez gagné !":"Victoire de "+peer+"."):"Invitation refusée.";
  // Only the invited guest of a waiting game may accept.
  accept.Visible=st=="waiting"&&guest;decline.Visible=st=="waiting"&&guest||st=="playing";
  decline.Text=st=="playing"?"Abandonner":"Refuser";
  // Row 0 is the top, so a column is full once cells[col] is non-zero.
  for(int i=0;i<7;i++)columns[i].Enabled=st=="playing"&&mine&&cells[i]==0;board.Invalidate();
 }
}
