/*
 * Entity variant that caches its own Stock component at Start for GetStock.
 */
using UnityEngine;

public class NPC : Entity {
	private Stock stock;

	public Stock GetStock() {
		return stock;
	}

	public override void Start() {
		base.Start();

		stock = GetComponent<Stock>();
	}
}
