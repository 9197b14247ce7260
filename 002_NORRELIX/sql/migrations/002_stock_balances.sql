-- Stock on hand is the running total of stock_movements per stock item and store. Both programs
-- read stock_balances and none writes it, so it is a view.
CREATE OR REPLACE VIEW stock_balances AS
SELECT stock_item_id, store_id, SUM(qty_delta) AS qty_on_hand
FROM stock_movements
GROUP BY stock_item_id, store_id;
