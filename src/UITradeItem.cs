/*
 * One row of the trade list: it holds an item, a quantity field and a per-unit price, and shows
 * the total as three currency amounts. Plus, Minus and typed input all pass through
 * UpdateQuantity(int), which clamps the quantity and decides which action button appears. Buy and
 * Sell hand the row to UITrade.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

public class UITradeItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    public Item item;
    public Text itemTitle;
    public Image itemIcon;
    public InputField itemQty;
    public Button btnBuy;
    public Button btnSell;
    public int maxQty;
    public Text cornes, lumines, cranes;
    private bool sellMode;
    private int price;
    public void OnPointerEnter(PointerEventData eventData){
        // Shifts the pointer to coordinates with the origin at the screen centre: on a 1920 by
        // 1080 screen, a pointer at (960, 540) becomes (0, 0).
        Vector2 mousePos = new Vector2(eventData.position.x - Screen.width/2f, eventData.position.y - Screen.height/2f);
        UIItem.instance.SetItem(this, mousePos);
    }

    public void OnPointerExit(PointerEventData eventData){
        UIItem.instance.UnsetItem();
    }
    public void Plus(){
        int res = 0;
        try{
            res = System.Convert.ToInt32(itemQty.text);
        }catch{

        }
        if(res < maxQty){
            res++;
        }
        UpdateQuantity(res);
    }

    public void Minus(){
        int res = 0;
        try{
            res = System.Convert.ToInt32(itemQty.text);
        }catch{

        }
        // Minus stops at 1, but a field that reads 0 stays at 0.
        if(res > 1){
            res--;
        }
        UpdateQuantity(res);
    }

    public void UpdateQuantity(){
        int res = 0;
        try{
            res = System.Convert.ToInt32(itemQty.text);
        }catch{

        }        
        UpdateQuantity(res);
    }

    public void UpdateQuantity(int qty){
        if(qty < 0){
            qty = 0;
        }else if(qty > maxQty){
            qty = maxQty;
        }
        itemQty.text = qty.ToString();
        // Example: 4 units at price 25 give a total of 100, which Item.GetPrice splits across the
        // three labels. The buy button hides when the player has less money than the total.
        int totalPrice = qty*price;
        var stockPrice = Item.GetPrice(totalPrice);
        cornes.text = stockPrice[0].ToString();
        lumines.text = stockPrice[1].ToString();
        cranes.text = stockPrice[2].ToString();  
        
        btnBuy.gameObject.SetActive(!sellMode && !(Player.current.money < totalPrice));
        btnSell.gameObject.SetActive(sellMode);
        
    }
    public void Buy(){
        UITrade.instance.Buy(this);
    }

    public void Sell(){
        UITrade.instance.Sell(this);
    }

    public void Init(Item it, int qty, int price, bool sm = false){
        item = it;
        itemIcon.sprite = item.icon;
        name = itemTitle.text = item.title;
        maxQty = qty;
        sellMode = sm;
        itemQty.text = "1";
        this.price = price;
        UpdateQuantity();
    }

    void Update(){

    }
}
