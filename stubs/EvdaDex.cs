// Stand-in for the EvdaDex app, which is not part of this project: an empty window titled "EvdaDex".
using System.Windows.Forms;

class EvdaDex {
    static void Main() { Application.Run(new Form { Text = "EvdaDex" }); }
}
