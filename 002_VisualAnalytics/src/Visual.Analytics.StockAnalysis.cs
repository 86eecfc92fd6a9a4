/*
 * Builds inventory-analysis boards from a model of per-material, per-warehouse cells. StockBoard
 * sums cells into warehouse totals, turnover figures and status counts. GroupBoard rolls finished
 * rows up by group. Transfers pairs short warehouses with surplus ones for the same material and
 * assigns quantities greedily. All three read period settings from the model's C or the passed
 * Ctx: Len, To, Lead and Cover.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Visual.Analytics {
  public static partial class StockAnalysisData {
    static List<StkAnaStock> StockBoard(Model m,List<StkAnaRow> rows){
      var c=m.C;
      var by=rows.ToDictionary(r=>r.Mid);
      var list=new List<StkAnaStock>();
      // Only cells whose material appears in rows are counted. Each group becomes one warehouse
      // summary.
      foreach(var g in m.Cells.Values.SelectMany(l=>l).Where(z=>by.ContainsKey(z.Mid)).GroupBy(z=>z.Wid)){
        var s=new StkAnaStock(){Wid=g.Key,Name=StockName(m,g.Key),IsTransit=m.Transit.Contains(g.Key)};
        double open=0;
        foreach(var z in g){
          var r=by[z.Mid]; var cost=r.Cost;
          var usePer=Math.Max(0,z.UseQ)/c.Len;
          var v=Math.Max(0,z.Bal)*cost;
          if(z.Bal>0.001) s.Items++;
          s.Value+=v;
          open+=Math.Max(0,z.Bal0)*cost;
          // Goods leaving by use or by transfer out both count as cost of goods.
          var qout=(Math.Max(0,z.UseQ)+Math.Max(0,z.TrOut));
          s.Cogs+=qout*cost;
          s.NetSales+=z.NetV; s.TrIn+=z.TrIn; s.TrOut+=z.TrOut; s.AdjValue+=z.AdjQ*cost;
          double[] ex; if(m.ExpCell.TryGetValue(z.Mid+":"+z.Wid,out ex))s.ExpValue+=Math.Min(ex[0]+ex[1],Math.Max(0,z.Bal))*cost;
          if(s.IsTransit) continue;
          // Idle days run from the last outbound move, else from the first move, else 0. Stock
          // idle over 90 days counts as tied, and over 180 as dead.
          int idl=z.LastOut.HasValue?(c.To-z.LastOut.Value).Days:(z.FirstMove.HasValue?(c.To-z.FirstMove.Value).Days:0);
          if(z.Bal>0.001 && idl>90){ s.TiedValue+=v; if(idl>180)s.Dead++; }
          if(z.Bal<-0.001) s.Negative++;
          else if(z.Bal<=0.001 && z.UseQ>0.001) s.Out++;
          else{
            // Reorder when the balance covers no more than lead time plus a safety share of it.
            // For example, 2 a day with Lead 5 and factor 0.5 gives a threshold of 15.
            if(usePer>0 && z.Bal<=usePer*(c.Lead+c.Lead*SafetyFactor(r.Xyz))) s.Reorder++;
          }
        }
        double avg=(open+s.Value)/2;
        // Annualised turnover uses the average of opening and closing value. With Len 30, Cogs 600
        // and avg 300, turnover is 600/300*365/30 = 24.33 and Dio is 300/600*30 = 15.
        s.Turnover=avg>0.005?Math.Round(s.Cogs/avg*365d/c.Len,2):0;
        s.Dio=s.Cogs>0.005?Math.Round(avg/s.Cogs*c.Len,0):-1;
        if(s.IsTransit){s.Turnover=0;s.Dio=-1;}
        s.TiedPct=s.Value>0.005?Math.Round(s.TiedValue/s.Value*100,1):0;
        s.Value=Math.Round(s.Value,2);s.TiedValue=Math.Round(s.TiedValue,2);
        s.AdjValue=Math.Round(s.AdjValue,2);s.ExpValue=Math.Round(s.ExpValue,2);
        // Warehouses with no stock, sales or problem counts are dropped.
        if(s.Items>0||s.NetSales!=0||s.Negative>0||s.Out>0)list.Add(s);
      }
      return list.OrderByDescending(w=>w.Value).ToList();
    }
    /// <summary>Gom theo nhóm hàng (Group)</summary>
    static List<StkAnaGroup> GroupBoard(List<StkAnaRow> rows,Ctx c){
      return rows.GroupBy(r=>r.Group??"").Select(g=>{
        var s=new StkAnaGroup(){Name=g.Key,Items=g.Count(r=>r.Balance>0.001),Value=g.Sum(r=>r.Value),NetSales=g.Sum(r=>r.NetSales),Profit=g.Sum(r=>r.Profit),TiedValue=g.Sum(r=>r.TiedValue),Out=g.Count(r=>r.Status=="out"),A=g.Count(r=>r.Abc=="A")};
        double cogs=g.Sum(r=>r.Cogs);
        double open=g.Sum(r=>Math.Max(0,r.OpenBal)*r.Cost)+s.Value;
        // open already includes closing value, so halving it gives the average stock value.
        double avg=open/2;
        s.Turnover=avg>0.005?Math.Round(cogs/avg*365d/c.Len,2):0;
        s.Margin=c.ShowProfit&&s.NetSales>0.005?Math.Round(s.Profit/s.NetSales*100,1):0;
        s.TiedPct=s.Value>0.005?Math.Round(s.TiedValue/s.Value*100,1):0;
        return s;
      }).Where(g=>g.Items>0||g.NetSales!=0).OrderByDescending(g=>g.Value).ToList();
    }
    /// <summary>Điều chuyển giữa kho: kho cạn nhận từ kho dư</summary>
    static List<StkAnaTransfer> Transfers(Model m){
      var c=m.C; var list=new List<StkAnaTransfer>();
      foreach(var r in m.Rows.Values){
        List<Cell> lst; if(!m.Cells.TryGetValue(r.Mid,out lst)||lst.Count<2)continue;
        double sf; m.SafetyDays.TryGetValue(r.Mid,out sf);
        var short_s=new List<Tuple<Cell,double,double>>(); var src=new List<Tuple<Cell,double>>();
        foreach(var z in lst){
          if(z.Transit)continue;
          double use=Math.Max(0,z.UseQ)/c.Len, bal=Math.Max(0,z.Bal);
          // A short cell needs enough to reach lead, safety and cover days. Item3 is the days its
          // current balance lasts. For example, use 2, Lead 5, sf 3, Cover 7 and bal 10 give a
          // need of 20 and 5 days.
          if(use>0 && bal<=use*(c.Lead+sf)) short_s.Add(Tuple.Create(z,use*(c.Lead+sf+c.Cover)-bal,bal/use));
          else if(z.Bal>0.001){
            int idl=z.LastSale.HasValue?(c.To-z.LastSale.Value).Days:(z.FirstMove.HasValue?(c.To-z.FirstMove.Value).Days:0);
            // Surplus is stock beyond twice the target. A cell with no use gives up its whole
            // balance only after 60 idle days.
            double extra=use>0?z.Bal-2*use*(c.Lead+sf+c.Cover):(idl>60?z.Bal:0);
            if(extra>=1)src.Add(Tuple.Create(z,Math.Floor(extra)));
          }
        }
        if(short_s.Count==0||src.Count==0)continue;
        // Pool entries are arrays so that allocations reduce the remaining surplus across all
        // shortages of this material.
        var pool=src.OrderByDescending(g=>g.Item2).Select(g=>new double[]{g.Item1.Wid,g.Item2}).ToList();
        foreach(var s in short_s.OrderByDescending(n=>n.Item2)){
          double need=Math.Ceiling(s.Item2);
          foreach(var p in pool){
            if(need<1)break;
            double q=Math.Min(need,p[1]);if(q<1)continue;
            p[1]-=q;need-=q;
            list.Add(new StkAnaTransfer(){Mid=r.Mid,No=r.No,Name=r.Name,Abc=r.Abc,FromWid=(int)p[0],From=StockName(m,(int)p[0]),ToWid=s.Item1.Wid,To=StockName(m,s.Item1.Wid),Qty=q,Value=Math.Round(q*r.Cost,2),ToCover=Math.Round(s.Item3,0)});
          }
        }
      }
      // Class A comes first, then B, then the rest. Within each class, higher value comes first,
      // and at most 300 are kept.
      return list.OrderBy(t=>t.Abc=="A"?0:(t.Abc=="B"?1:2)).ThenByDescending(t=>t.Value).Take(300).ToList();
    }
  }
}
